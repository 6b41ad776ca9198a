using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace user
{
    /// <summary>
    /// A support ticket of the help desk.
    /// </summary>
    public class ZenTicket
    {
        public long id { get; set; }
        public string subject { get; set; }
        public string status { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }

        /// <summary>
        /// Filled by the page that shows the ticket ("3 days ago").
        /// </summary>
        public string CreateTime { get; set; }
        public string UpdateTime { get; set; }
    }

    /// <summary>
    /// A customer organization of the help desk (by its mail domain) and its number of tickets.
    /// </summary>
    public class PartnerTicketsPair
    {
        public string mOrg;
        public int mTicketCount;
    }

    /// <summary>
    /// Client of the help desk's REST API (ZenDesk v2): the service at setting ZenDeskUrl, signed in
    /// with ZenDeskUser and its API token ZenDeskToken. Null when the service can't be reached.
    /// </summary>
    public class ZenDesk
    {
        static JObject Get(string Path)
        {
            string url = SecureWebConfigSettings.GetSetting("ZenDeskUrl");
            if (string.IsNullOrEmpty(url))
                return null;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    string auth = SecureWebConfigSettings.GetSetting("ZenDeskUser") + "/token:" + SecureWebConfigSettings.GetSetting("ZenDeskToken");
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(auth));
                    return JObject.Parse(client.DownloadString(url.TrimEnd('/') + "/api/v2/" + Path));
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[ZenDesk]" + Path + ":" + e.Message);
            }
            return null;
        }

        static List<ZenTicket> ToTickets(JToken list)
        {
            List<ZenTicket> tickets = new List<ZenTicket>();
            if (list != null)
            {
                foreach (JToken t in list)
                    tickets.Add(t.ToObject<ZenTicket>());
            }
            return tickets;
        }

        /// <summary>
        /// The tickets the partner (by its email) has asked.
        /// </summary>
        public static List<ZenTicket> GetPartnerTickets(string Email)
        {
            JObject r = Get("search.json?query=" + Uri.EscapeDataString("type:ticket requester:" + Email));
            return r == null ? null : ToTickets(r["results"]);
        }

        /// <summary>
        /// The organizations that have tickets, the most first.
        /// </summary>
        public static List<PartnerTicketsPair> GetOrgHasMostTickets()
        {
            JObject r = Get("organizations.json");
            if (r == null)
                return null;
            List<PartnerTicketsPair> list = new List<PartnerTicketsPair>();
            foreach (JToken org in r["organizations"] ?? new JArray())
            {
                JArray domains = org["domain_names"] as JArray;
                if (domains == null || domains.Count == 0)
                    continue;
                JObject t = Get("organizations/" + (long)org["id"] + "/tickets.json");
                int count = t == null ? 0 : ToTickets(t["tickets"]).Count;
                if (count > 0)
                    list.Add(new PartnerTicketsPair { mOrg = (string)domains[0], mTicketCount = count });
            }
            list.Sort((a, b) => b.mTicketCount.CompareTo(a.mTicketCount));
            return list;
        }
    }
}
