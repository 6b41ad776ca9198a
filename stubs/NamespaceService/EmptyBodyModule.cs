// Namespace service stand-in: lets callers send PUT and DELETE requests with no body (WcfClientLibStorage's dir, file,
// rename and move calls, the cmdlets' jsondir, jsonmove, jsonsession). Mono's WCF channel parses every such body as
// XML by its content type (an empty one fails, a missing content type stops the process); an empty body marked as
// binary is taken as is, and WrappedRequestFormatter reads its parameters from the URI.
using System;
using System.Web;

namespace NamespaceService
{
    public class EmptyBodyModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.BeginRequest += delegate (object sender, EventArgs e)
            {
                HttpRequest req = ((HttpApplication)sender).Request;
                if (req.HttpMethod != "GET" && req.ContentLength == 0 &&
                    req.Path.StartsWith("/namespace/", StringComparison.OrdinalIgnoreCase))
                    req.ContentType = "application/octet-stream";
            };
        }

        public void Dispose()
        {
        }
    }
}
