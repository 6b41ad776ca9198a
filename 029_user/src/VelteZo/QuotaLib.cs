/*
 * Client for the quota service. The constructor picks a base URL from its argument, or else the
 * QuotaEndPoint app setting, or else a local default, and assigns it to WcfEndPoint, which builds
 * QuotaEndPoint. Each lookup method builds a GET URL from the URL-encoded etag and the size, and
 * sends it through HttpGet. Any reply that is not a Result is turned into a Result with Success
 * false.
 */
using System.Configuration;
using System.Web;

namespace VelteZo
{
    public class QuotaLib : WcfClientLibBase
    {
        private string GetTallanorSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }

        public QuotaLib(string _WcfEndPoint = null)
        {
            if (_WcfEndPoint == null)
            {
                var q = GetTallanorSetting("QuotaEndPoint");
                if (q == null)
                {
                    WcfEndPoint = "http://localhost:8081/quota/";
                }
                else
                {
                    WcfEndPoint = q;
                }
            }
            else
            {
                WcfEndPoint = _WcfEndPoint;
            }
        }

        public user.Result GetFullPathByEtagSize(string etag, long size, string destinationKey)
        {
            // This value stays on the instance after the call, so later requests from this object
            // also send this x-glad-altpath header until it is reset.
            x_glad_altpath = destinationKey;
            // For example, etag "a b" with size 10 gives "...quota.svc/fullpath?etag=a+b&size=10".
            string urlAddress = QuotaEndPoint + string.Format("fullpath?etag={0}&size={1}", HttpUtility.UrlEncode(etag), size);
            user.Result rr = new user.Result();
            var ret = HttpGet(urlAddress, rr.GetType(), "GetFullPathByEtagSizeResult");
            var result = ret as user.Result;
            if (result == null)
            {
                rr.Success = false;
                // A string here is the WebException message. Null means the response held no
                // GetFullPathByEtagSizeResult element, which leaves Reason null.
                rr.Reason = ret as string;
                return rr;
            }
            else
                return result;
        }

        public user.Result DeleteByEtagSize(string etag, long size)
        {
            string urlAddress = QuotaEndPoint + string.Format("delete?etag={0}&size={1}", HttpUtility.UrlEncode(etag), size);
            user.Result rr = new user.Result();
            var ret = HttpGet(urlAddress, rr.GetType(), "DeleteByEtagSizeResult");
            var result = ret as user.Result;
            if (result == null)
            {
                rr.Success = false;
                rr.Reason = ret as string;
                return rr;
            }
            else
                return result;
        }
    }
}
