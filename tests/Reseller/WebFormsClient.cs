using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace FileServerSuite.Tests.Reseller
{
    // A browser for the WebForms pages: keeps the cookies, follows no redirect, and posts a page back
    // with its own form fields (view state included), some of them changed, as a click on a button.
    public class WebFormsClient
    {
        public readonly CookieContainer Cookies = new CookieContainer();
        readonly string m_Base;
        public int Status;
        public string Location;
        public string Html;

        public WebFormsClient(string baseUrl)
        {
            m_Base = baseUrl;
        }

        string m_Last;

        string Send(string path, string body)
        {
            m_Last = path;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : m_Base + path);
            request.CookieContainer = Cookies;
            request.AllowAutoRedirect = false;
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream s = request.GetRequestStream())
                    s.Write(data, 0, data.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            {
                Status = (int)response.StatusCode;
                Location = response.Headers["Location"];
                Html = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            return Html;
        }

        public string Get(string path)
        {
            return Send(path, null);
        }

        public string PostRaw(string path, string body)
        {
            return Send(path, body);
        }

        // Gets the page, then posts it back with the given fields (by control ID) changed; button is
        // the ID of the submit button clicked, or of a link button.
        public string Post(string path, string button, params string[] idValuePairs)
        {
            Get(path);
            return PostBack(button, idValuePairs);
        }

        // Posts the page last shown back to itself.
        public string PostBack(string button, params string[] idValuePairs)
        {
            string path = m_Last;
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Html, "<input[^>]*>"))
            {
                string name = Attr(m.Value, "name"), type = Attr(m.Value, "type") ?? "text";
                if (name != null && (type == "hidden" || type == "text" || type == "password" || (type == "checkbox" && m.Value.Contains("checked"))))
                    form[name] = Attr(m.Value, "value") ?? (type == "checkbox" ? "on" : "");
            }
            foreach (Match m in Regex.Matches(Html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                Match option = Regex.Match(m.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (!option.Success)
                    option = Regex.Match(m.Groups[2].Value, "<option[^>]*value=\"([^\"]*)\"");
                form[WebUtility.HtmlDecode(m.Groups[1].Value)] = option.Success ? WebUtility.HtmlDecode(option.Groups[1].Value) : "";
            }
            foreach (Match m in Regex.Matches(Html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
                form[WebUtility.HtmlDecode(m.Groups[1].Value)] = WebUtility.HtmlDecode(m.Groups[2].Value).TrimStart('\r', '\n');
            List<string> names = new List<string>(Regex.Matches(Html, "name=\"([^\"]*)\"").Cast());
            for (int i = 0; i + 1 < idValuePairs.Length; i += 2)
                form[UniqueId(idValuePairs[i], names)] = idValuePairs[i + 1];

            Match link = Regex.Match(Html, "__doPostBack\\(&#39;([^&]*\\$" + button + "|" + button + ")&#39;", RegexOptions.RightToLeft);
            if (link.Success)
                form["__EVENTTARGET"] = link.Groups[1].Value;
            else
                form[UniqueId(button, names)] = "x";

            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> f in form)
                body.Append(body.Length == 0 ? "" : "&").Append(WebUtility.UrlEncode(f.Key)).Append('=').Append(WebUtility.UrlEncode(f.Value));
            return Send(path, body.ToString());
        }

        static string Attr(string tag, string name)
        {
            Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        // The name of the control with this ID; of several (a master's and a page's), the page's, which is longer.
        static string UniqueId(string id, IEnumerable<string> names)
        {
            string found = id;
            foreach (string name in names)
            {
                if ((name == id || name.EndsWith("$" + id)) && (found == id || name.Length > found.Length))
                    found = name;
            }
            return found;
        }
    }

    static class MatchNames
    {
        public static IEnumerable<string> Cast(this MatchCollection matches)
        {
            foreach (Match m in matches)
                yield return WebUtility.HtmlDecode(m.Groups[1].Value);
        }
    }
}
