using System;
using System.IO;
using System.Text;
using System.Web;

namespace user
{
    /// <summary>
    /// The REST clients send their PUT, POST and DELETE calls whose arguments are all in the URL and
    /// the headers with an empty body, some with no content type. Mono's WCF reads such a body as a
    /// message before it looks at the operation: with no content type the whole web app ends, with
    /// an XML type it drops the call. This module (the web app's config adds it) gives such a
    /// request an empty XML element as its body, which the operations never read.
    /// </summary>
    public class WcfEmptyBody : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.BeginRequest += OnBeginRequest;
        }

        static void OnBeginRequest(object sender, EventArgs e)
        {
            HttpRequest req = ((HttpApplication)sender).Request;
            if (req.ContentLength != 0 || (req.HttpMethod != "PUT" && req.HttpMethod != "POST" && req.HttpMethod != "DELETE")
                || req.Path.IndexOf(".svc/", StringComparison.OrdinalIgnoreCase) < 0)
                return;
            req.ContentType = "application/xml";
            Stream original = req.Filter;  // Mono takes a new filter only after this one was read
            req.Filter = new MemoryStream(Encoding.UTF8.GetBytes("<empty/>"));
        }

        public void Dispose()
        {
        }
    }
}
