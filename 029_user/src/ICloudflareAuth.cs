/*
 * Declares one hook that receives an HttpWebRequest so an implementation can add authentication to
 * it.
 */
using System.Net;

namespace user
{
    public interface ICloudflareAuth
    {
        void AuthenticateRequest(HttpWebRequest request);
    }
}
