using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using WelreTor;

namespace PipeDriveLib
{
    /// <summary>
    /// Outcome of a call: the API's own "success" and "error" members; the result types add "data".
    /// </summary>
    public class Result : BasicObject
    {
        public bool success { get; set; }
        public string error { get; set; }
    }

    /// <summary>
    /// Base of the REST client: the API's address (setting PipeDriveApiEndPoint, else the public
    /// v1 address), the API key, and one JSON request.
    /// </summary>
    public class JsonClientLibBase
    {
        public enum RequestType { GET, POST, PUT, DELETE, PATCH };
        public enum ResponseType { JSON, XML, TEXT };

        public string ApiEndPoint = DefaultEndPoint();
        public string ApiKey = "";

        static string DefaultEndPoint()
        {
            string url = user.SecureWebConfigSettings.GetSetting("PipeDriveApiEndPoint");
            return string.IsNullOrEmpty(url) ? "https://api.pipedrive.com/v1/" : url;
        }

        /// <summary>
        /// Sends the request (with the JSON body for POST and PUT) and fills T from the JSON reply,
        /// an error reply included; a failure without a reply gives success false and its message.
        /// The key travels in the url, so RequiredPermission adds nothing here.
        /// </summary>
        public T RequestService<T>(string url, RequestType reqType, string requestContent, bool RequiredPermission, ResponseType responseType) where T : Result, new()
        {
            T r = new T();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                request.Method = reqType.ToString();
                request.Timeout = 2 * 60 * 1000;
                if (reqType == RequestType.POST || reqType == RequestType.PUT)
                {
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(requestContent ?? "");
                    request.ContentLength = body.Length;
                    using (Stream s = request.GetRequestStream())
                        s.Write(body, 0, body.Length);
                }

                string content;
                try
                {
                    using (WebResponse response = request.GetResponse())
                        content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
                catch (WebException we)
                {
                    if (we.Response == null)
                        throw;
                    content = new StreamReader(we.Response.GetResponseStream()).ReadToEnd();
                }

                Dictionary<string, object> json = new user.JsonParser(content, false).Decode() as Dictionary<string, object>;
                if (json == null)
                {
                    r.success = false;
                    r.error = "JSONISNULLERROR";
                    return r;
                }
                r.FromJson(json);
            }
            catch (Exception e)
            {
                r.success = false;
                r.error = e.Message;
            }
            return r;
        }
    }
}
