/*
 * Answers web requests asynchronously by passing the context, callback and state straight to
 * AsyncFilePreview.BeginPreview.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace VelteZo
{
    public class FilePreviewer : IHttpAsyncHandler
    {
       
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, Object State)
        {
            return VelteZo.AsyncFilePreview.BeginPreview(context, cb, State);
            
        }

        public void EndProcessRequest(IAsyncResult result)
        {
         
        }

        public void ProcessRequest(HttpContext context)
        {
          
        }

        public Boolean IsReusable
        {
            // False tells ASP.NET not to reuse this instance, so each request gets its own
            // handler.
            get { return false; }
        }
    }

 
}
