using System.Web;

namespace WebDav
{
    /// <summary>
    /// The handler of the /dav application: it leaves the response empty and unsent, for DorriTixModule answers each
    /// request in BeginRequest or EndRequest. (Mono sends static files, such as the module's empty.htm placeholder,
    /// and error pages before EndRequest runs, where IIS keeps them buffered.)
    /// </summary>
    public class DavRequestHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
        }
    }
}
