using System;
using System.Collections.Specialized;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web;

namespace user
{
    /// <summary>
    /// The HTTP request of the WCF operation that runs now, for the services that read it through
    /// HttpContext.Current.Request. Under Mono HttpContext.Current inside WCF operations is null, or a
    /// request that the service's dispatcher took over from, so the headers, the URL and the caller's
    /// address of an operation come from its own context.
    /// Mono's UriTemplate also keeps the literal prefix of a wildcard ("dir/{*path}" on /dir/a/b
    /// gives "dir/a/b"): TemplatePath strips it.
    /// </summary>
    public class WcfRequest
    {
        public static WcfRequest Current
        {
            get { return new WcfRequest(); }
        }

        public NameValueCollection Headers
        {
            get
            {
                if (OperationContext.Current == null)
                    return HttpContext.Current.Request.Headers;
                return WebOperationContext.Current.IncomingRequest.Headers;
            }
        }

        public Uri Url
        {
            get
            {
                if (OperationContext.Current == null)
                    return HttpContext.Current.Request.Url;
                return WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;
            }
        }

        public string UserHostAddress
        {
            get
            {
                if (OperationContext.Current == null)
                    return HttpContext.Current.Request.UserHostAddress;
                RemoteEndpointMessageProperty endpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                if (endpoint != null)
                    return endpoint.Address;
                // Behind the web server (start.sh's nginx) the caller's address comes in X-Real-IP.
                return WebOperationContext.Current.IncomingRequest.Headers["X-Real-IP"];
            }
        }

        /// <summary>
        /// The value of the operation's wildcard path segment without the template's literal prefix.
        /// </summary>
        public static string TemplatePath(string path)
        {
            if (path == null || WebOperationContext.Current == null)
                return path;
            UriTemplateMatch match = WebOperationContext.Current.IncomingRequest.UriTemplateMatch;
            if (match == null || match.Template == null)
                return path;
            string template = match.Template.ToString();
            int wildcard = template.IndexOf("{*");
            if (wildcard <= 0)
                return path;
            string prefix = template.Substring(0, wildcard).TrimStart('/');
            if (path.Trim('/') == prefix.TrimEnd('/'))
                return "";
            if (path.StartsWith("/" + prefix))
                return path.Substring(prefix.Length + 1);
            if (path.StartsWith(prefix))
                return path.Substring(prefix.Length);
            return path;
        }
    }
}
