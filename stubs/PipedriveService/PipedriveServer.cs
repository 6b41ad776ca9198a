// Stand-in for the outside CRM's REST API (Pipedrive v1) that PipeDriveLib (025) calls: organizations,
// persons, deals (add, get, change) and notes, kept in memory. Every call must carry the API token it
// was started with (?api_token=); answers are {"success":true,"data":{...}} or
// {"success":false,"error":"..."} with the HTTP status of the failure.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PipedriveService
{
    public class PipedriveServer
    {
        class Fault : Exception
        {
            public readonly int Status;
            public Fault(int status, string message) : base(message) { Status = status; }
        }

        readonly HttpListener listener = new HttpListener();
        readonly string token;
        readonly Dictionary<string, Dictionary<long, JObject>> items = new Dictionary<string, Dictionary<long, JObject>>();
        long lastId = 0;

        public PipedriveServer(int port, string token)
        {
            this.token = token;
            foreach (string kind in new[] { "organizations", "persons", "deals", "notes" })
                items[kind] = new Dictionary<long, JObject>();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: PipedriveService <port> <api token>");
                return;
            }
            new PipedriveServer(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("CRM stand-in listening on http://127.0.0.1:" + args[0] + "/v1/");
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
            JObject reply;
            int status = 200;
            try
            {
                lock (items)
                    reply = new JObject(new JProperty("success", true), new JProperty("data", Execute(context.Request)));
                if (context.Request.HttpMethod == "POST")
                    status = 201;
            }
            catch (Fault fault)
            {
                status = fault.Status;
                reply = new JObject(new JProperty("success", false), new JProperty("error", fault.Message));
            }
            catch (Exception e)
            {
                status = 400;
                reply = new JObject(new JProperty("success", false), new JProperty("error", e.Message));
            }
            byte[] data = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        // <prefix>/<kind> (POST adds) or <prefix>/<kind>/<id> (GET reads, PUT changes).
        JObject Execute(HttpListenerRequest request)
        {
            if (request.QueryString["api_token"] != token)
                throw new Fault(401, "unauthorized access");
            string[] parts = request.Url.AbsolutePath.Trim('/').Split('/');
            long id;
            bool withId = parts.Length >= 2 && long.TryParse(parts[parts.Length - 1], out id);
            string kind = parts[parts.Length - (withId ? 2 : 1)];
            if (!items.ContainsKey(kind))
                throw new Fault(404, "unknown endpoint " + kind);
            long.TryParse(parts[parts.Length - 1], out id);

            if (request.HttpMethod == "GET" && withId)
                return Find(kind, id);
            JObject body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
            if (request.HttpMethod == "PUT" && withId)
            {
                JObject item = Find(kind, id);
                foreach (JProperty p in body.Properties())
                {
                    if (p.Name != "id")
                        item[p.Name] = p.Value;
                }
                item["update_time"] = Now();
                return item;
            }
            if (request.HttpMethod == "POST" && !withId)
                return Add(kind, body);
            throw new Fault(405, request.HttpMethod + " is not served here");
        }

        JObject Find(string kind, long id)
        {
            JObject item;
            if (!items[kind].TryGetValue(id, out item))
                throw new Fault(404, kind + " " + id + " not found");
            return item;
        }

        static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        }

        static string Name(JObject item)
        {
            return (string)item["name"] ?? (string)item["title"];
        }

        // A reference to another item becomes {"name":...,"value":id}, as the API embeds it.
        JObject Embed(string kind, JToken reference)
        {
            JObject target = Find(kind, (long)reference);
            return new JObject(new JProperty("name", Name(target)), new JProperty("value", (long)reference));
        }

        JObject Add(string kind, JObject item)
        {
            if (string.IsNullOrEmpty(Name(item)) && kind != "notes")
                throw new Fault(400, "name or title is required");
            item["id"] = ++lastId;
            if (item["add_time"] == null)
                item["add_time"] = Now();
            item["update_time"] = Now();
            if (kind == "persons" && item["org_id"] != null)
                item["org_id"] = Embed("organizations", item["org_id"]);
            if (kind == "deals")
            {
                if (item["person_id"] != null)
                {
                    JObject person = Find("persons", (long)item["person_id"]);
                    item["person_id"] = new JObject(new JProperty("name", person["name"]), new JProperty("email", person["email"]),
                        new JProperty("phone", person["phone"]), new JProperty("value", person["id"]));
                    item["person_name"] = person["name"];
                }
                if (item["org_id"] != null)
                {
                    item["org_id"] = Embed("organizations", item["org_id"]);
                    item["org_name"] = item["org_id"]["name"];
                }
                decimal value;
                if (item["value"] != null && item["value"].Type == JTokenType.String && decimal.TryParse((string)item["value"], out value))
                    item["value"] = value;
                item["status"] = "open";
                item["active"] = true;
                item["currency"] = "USD";
                item["notes_count"] = 0;
            }
            if (kind == "notes")
            {
                JObject deal = Find("deals", (long)item["deal_id"]);
                deal["notes_count"] = (long)deal["notes_count"] + 1;
            }
            items[kind][(long)item["id"]] = item;
            return item;
        }
    }
}
