using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using user;

namespace VelteZo
{
    /// <summary>
    /// The cloud side of the cloud node's upload handler: versions for the files it checks in, and
    /// upload requests to the user's home storage (its descriptor comes in x-glad-homeconfig), made
    /// through an upload session of that storage's service.
    /// </summary>
    public static class TallanorLocalStorage
    {
        static long m_LastVersion = 0;

        // Versions rise with time and never repeat within this process.
        public static Int64 GetCurrentVersionNo()
        {
            long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            while (true)
            {
                long last = Interlocked.Read(ref m_LastVersion);
                long next = now > last ? now : last + 1;
                if (Interlocked.CompareExchange(ref m_LastVersion, next, last) == last)
                    return next;
            }
        }

        // "cloud" is the user's home storage; any other instance is a storage node that is connected now.
        public static bool IsValidRequest(string InstanceId, string Token)
        {
            if (string.IsNullOrEmpty(InstanceId))
                return false;
            if (string.Compare(InstanceId, "cloud", true) == 0)
                return true;
            return GladCloudNodeMgr.gNodeMgr.GetNode(InstanceId) != null;
        }

        /// <summary>
        /// Opens an upload session for Target on the home storage and returns the request that sends
        /// the data to it, with the session's headers set; null when the session asks for another way
        /// (result tells which) or failed.
        /// </summary>
        public static HttpWebRequest CreateStorageUploadRequest(string Token, string HomeConfig, string Target, long Length, out UploadResult result)
        {
            WcfClientLibStorage storage = new WcfClientLibStorage(Token, HomeConfig);
            result = storage.Storage_CreateUploadSession(Target, null);
            if (result == null || !result.Success || string.IsNullOrEmpty(result.Url)
                || result.NextStep == NEXT_STEP.NEXT_STEP_SUBPOST.ToString("f"))
                return null;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(result.Url);
            req.Method = string.IsNullOrEmpty(result.Method) ? "PUT" : result.Method;
            if (result.Meta != null)
            {
                foreach (NamedValue nv in result.Meta)
                {
                    if (string.IsNullOrEmpty(nv.Value))
                        continue;
                    if (string.Compare(nv.Name, "content-type", true) == 0)
                        req.ContentType = nv.Value;
                    else if (string.Compare(nv.Name, "date", true) == 0)
                        req.Date = DateTime.Parse(nv.Value);
                    else
                        req.Headers[nv.Name] = nv.Value;
                }
            }
            req.ContentLength = Length;
            return req;
        }

        // Writes a small text (a change log entry) to Path on the home storage.
        public static bool UploadStorgeData(string Token, string HomeConfig, string Path, string Data, out string Result)
        {
            byte[] data = Encoding.UTF8.GetBytes(Data);
            UploadResult session;
            try
            {
                HttpWebRequest req = CreateStorageUploadRequest(Token, HomeConfig, Path, data.Length, out session);
                if (req == null)
                {
                    Result = session == null ? "no session" : session.Reason;
                    return false;
                }
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(data, 0, data.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    Result = resp.StatusCode.ToString();
                    return resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.Created;
                }
            }
            catch (Exception e)
            {
                Result = e.Message;
                return false;
            }
        }
    }
}
