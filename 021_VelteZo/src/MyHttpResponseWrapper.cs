/*
 * Forwards every header except Content-Disposition, matched case-insensitively, which is silently
 * dropped.
 */
using System;
using System.Web;

namespace VelteZo
{
    public class MyHttpResponseWrapper : HttpResponseWrapper
    {
        public MyHttpResponseWrapper(HttpResponse hs)
            : base(hs)
        {

        }

        public override void AddHeader(string name, string value)
        {
            if (String.Compare(name, "Content-Disposition", true) == 0)
                return;
            base.AddHeader(name, value);
        }
    }
}
