/*
 * Sends one XML POST to a web service and reads back a typed result. A caller constructs
 * PostRequest<T> with the service base, the web function name and the element name, adds
 * parameters and headers, then calls an Execute variant. Each variant builds a document whose root
 * is the element name in the defaultns namespace, with one child per parameter, and hands it to
 * HttpPost. HttpPost adds the custom headers and, when NamespaceAPIBase.AppProxyToken is set, a
 * bearer token, then sends the document. GetObjectFromResponse scans the reply for the element
 * named after the function plus "Result" and deserializes it with DataContractSerializer.
 * Connection failures are rethrown, and other web errors come back as the exception message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml;
using user;

namespace PelleNex
{
    /// <summary>
    /// One instance describes one call. Parameters and headers accumulate in lists, so calling
    /// Execute again resends all of them.
    /// </summary>
    public class PostRequest<T>
    {
        private string mAccessPoint = null;

        private string mWebFunc = null;

        private string mFunc = null;

        /// <summary>
        /// 请求参数
        /// </summary>
        private List<NamedValue> mParas = new List<NamedValue>();

        /// <summary>
        /// 请求的http头
        /// </summary>
        private List<NamedValue> mHeaders = new List<NamedValue>();

        /// <summary>
        /// tempuri.org
        /// </summary>
        public const string defaultns = @"http://tempuri.org/";


        /// <summary>
        /// WebFuncName becomes the last URL path segment and FuncName the root element name, and
        /// the two may differ.
        /// </summary>
        public PostRequest(string AccessPoint, string WebFuncName, string FuncName)
        {
            mAccessPoint = AccessPoint;
            mWebFunc = WebFuncName;
            mFunc = FuncName;
        }

        /// <summary>
        /// Parameters keep their order and are written as child elements in that order; adding the
        /// same name twice writes two elements.
        /// </summary>
        public void AddPara(string Name, string Value)
        {
            var p = new NamedValue();
            p.Name = Name;
            p.Value = Value;
            mParas.Add(p);
        }

        /// <summary>
        /// HttpPost applies headers through the indexer, so a later header with the same name
        /// replaces an earlier one.
        /// </summary>
        public void AddHeader(string Name, string Value)
        {
            var p = new NamedValue();
            p.Name = Name;
            p.Value = Value;
            mHeaders.Add(p);
        }

        public T Execute()
        {
            // With AccessPoint A, WebFuncName W and FuncName F, this posts to A +
            // "/namespace/n.svc/W" a body such as <F xmlns="…"><p>v</p></F>, and expects an
            // element named FResult in the reply.
            var url = mAccessPoint + "/namespace/n.svc/" + mWebFunc;
            var TagName = mFunc;
            T retVal = default(T);

            using (var stream = new MemoryStream())
            {
                // new UTF8Encoding() writes no byte-order mark, so the text read back below begins
                // directly with the XML declaration.
                using (var reqwr = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    reqwr.WriteStartDocument();

                    reqwr.WriteStartElement(TagName, defaultns);

                    foreach (var xv in mParas)
                    {
                        reqwr.WriteElementString(xv.Name, xv.Value);
                    }

                    reqwr.WriteEndElement();
                    reqwr.WriteEndDocument();
                    reqwr.Flush();

                    // The writer has filled the memory stream from the front, and rewinding to 0
                    // lets the reader see the whole document rather than nothing.
                    stream.Seek(0, SeekOrigin.Begin);
                    using (var sr = new StreamReader(stream))
                    {
                        var reqstr = sr.ReadToEnd();
                        // The result element is looked up as FuncName + "Result"; for example,
                        // GetInfo becomes GetInfoResult.
                        retVal = (T)HttpPost(url, reqstr, typeof(T), TagName + "Result");
                    }

                    reqwr.Close();
                }
            }

            return retVal;
        }


        /// <summary>
        /// 指定超时执行web请求
        /// </summary>
        public T Execute(int timeout)
        {
            // Identical to Execute() except that the timeout, in milliseconds, is passed on to
            // HttpPost.
            var url = mAccessPoint + "/namespace/n.svc/" + mWebFunc;
            var TagName = mFunc;
            T retVal = default(T);

            using (var stream = new MemoryStream())
            {
                using (var reqwr = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    reqwr.WriteStartDocument();

                    reqwr.WriteStartElement(TagName, defaultns);

                    foreach (var xv in mParas)
                    {
                        reqwr.WriteElementString(xv.Name, xv.Value);
                    }

                    reqwr.WriteEndElement();
                    reqwr.WriteEndDocument();
                    reqwr.Flush();

                    stream.Seek(0, SeekOrigin.Begin);
                    using (var sr = new StreamReader(stream))
                    {
                        var reqstr = sr.ReadToEnd();
                        retVal = (T)HttpPost(url, reqstr, typeof(T), TagName + "Result", timeout);
                    }

                    reqwr.Close();
                }
            }

            return retVal;
        }


        /// <summary>
        /// Same as Execute() but posts under "/storage/u.svc/" instead of "/namespace/n.svc/", and
        /// offers no timeout option.
        /// </summary>
        public T StorageExecute()
        {
            var url = mAccessPoint + "/storage/u.svc/" + mWebFunc;
            var TagName = mFunc;
            T retVal = default(T);

            using (var stream = new MemoryStream())
            {
                using (var reqwr = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    reqwr.WriteStartDocument();

                    reqwr.WriteStartElement(TagName, defaultns);

                    foreach (var xv in mParas)
                    {
                        reqwr.WriteElementString(xv.Name, xv.Value);
                    }

                    reqwr.WriteEndElement();
                    reqwr.WriteEndDocument();
                    reqwr.Flush();

                    stream.Seek(0, SeekOrigin.Begin);
                    using (var sr = new StreamReader(stream))
                    {
                        var reqstr = sr.ReadToEnd();
                        retVal = (T)HttpPost(url, reqstr, typeof(T), TagName + "Result");
                    }

                    reqwr.Close();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns one of three things: the deserialized object; null when the reply has no usable
        /// result element; or a message string when sending or receiving fails with a
        /// non-connection WebException.
        /// </summary>
        public object HttpPost(string uri, string body, Type ObjectType, string ObjectTag, int timeOut = -1)
        {
            GTrace.TraceI("[HttpPost]" + uri);
            var request = WebRequest.Create(uri);
            // -1 means leave the request's default timeout unchanged. Any other value, including
            // 0, is assigned as milliseconds.
            if (timeOut != -1) {
                request.Timeout = timeOut;
            }

            request.ContentType = "application/xml; charset=utf-8";
            request.Method = "POST";

            if (mHeaders != null)
            {
                foreach(var h in mHeaders)
                {
                    request.Headers[h.Name] = h.Value;
                }
            }

            // The token is set after the custom headers, so it replaces any Authorization header
            // added through AddHeader. It is URL-encoded before being appended to "Bearer ".
            if (!string.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
            {
                GTrace.TraceI("[HttpPost]" + uri + ",has token");
                request.Headers["Authorization"] = "Bearer " + System.Web.HttpUtility.UrlEncode(NamespaceAPIBase.AppProxyToken);
            }

            // ContentLength must be a byte count, not a character count. For text with non-ASCII
            // characters, the UTF-8 array is longer than the string.
            var tempString = System.Text.Encoding.UTF8.GetBytes(body);

            Stream dataStream = null;
            try
            {
                request.ContentLength = tempString.Length;

                dataStream = request.GetRequestStream();
                dataStream.Write(tempString, 0, tempString.Length);
                dataStream.Flush();
            }
            catch (WebException e)
            {
                GTrace.TraceException("[Post]" + uri, e);
                // Only these three statuses, where the connection itself failed, reach the caller
                // as exceptions. Any other send failure, such as a timeout, returns the exception
                // message as the result.
                if (e.Status == WebExceptionStatus.ConnectFailure ||
                    e.Status == WebExceptionStatus.ConnectionClosed ||
                    e.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    throw e;
                }

                return e.Message;
            }
            finally
            {
                if (dataStream != null)
                    dataStream.Close();
            }

            GTrace.TraceI("[HttpPost]" + uri + ", before get response");

            return GetObjectFromResponse(ObjectType, ObjectTag, request);
        }

		/// <summary>
		/// Reads the reply to a request that has already been sent. The using block disposes the
		/// response on every return path.
		/// </summary>
		private static object GetObjectFromResponse(Type ObjectType, string ObjectTag, WebRequest webRequest)
        {
            // Getting response from request
            WebResponse response = null;
            try
            {
                using (response = webRequest.GetResponse())
                {
                    if (response == null)
                    {
                        GTrace.TraceI("[Getresponse]" + ObjectTag + ", bad response");
                        return null;
                    }

                    // Getting response stream into XmlTextReader
                    var stream = response.GetResponseStream();

                    if (stream == null)
                    {
                        GTrace.TraceI("[Getresponse]" + ObjectTag + ", bad response stream");
                        return null;
                    }
                    using (var xmlreader = new XmlTextReader(stream))
                    {
                        // With no resolver and DTDs ignored, the reader fetches no external
                        // entities or DTDs that the reply names.
                        xmlreader.XmlResolver = null;
                        xmlreader.DtdProcessing = DtdProcessing.Ignore;

                        // Dserializing object from XML
                        var yep = false;
                        // Advances node by node to the first start element named ObjectTag. Any
                        // wrapper elements before it are skipped, and a reply without such an
                        // element yields null.
                        while (xmlreader.Read())
                        {
                            if (xmlreader.IsStartElement(ObjectTag))
                            {
                                yep = true;
                                break;
                            }
                        }
                        if (yep == false)
                        {
                            return null;
                        }
                        // The reader is left on the result element, which the serializer reads as
                        // its root and expects to find in the defaultns namespace.
                        return new DataContractSerializer(ObjectType, ObjectTag, defaultns).ReadObject(xmlreader);
                    }
                }
            }
            catch (WebException e)
            {
                GTrace.TraceException("[HttpPost][ex][getresponse]", e);
                // Connection-level failures are rethrown as in HttpPost. For other statuses, such
                // as an HTTP error code, the response body is traced and the exception message is
                // returned.
                if (e.Status == WebExceptionStatus.ConnectFailure ||
                    e.Status == WebExceptionStatus.ConnectionClosed ||
                    e.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    GTrace.TraceException("[HttpPost][ex]before get response", e);

                    throw e;
                }
                else
                {
                    // e.Response can be null for some statuses. This catch swallows that case and
                    // any read error, so the message is still returned.
                    try
                    {
                        using (var ss = e.Response.GetResponseStream())
                        {
                            using (var ssr = new StreamReader(ss))
                            {
                                var excep = ssr.ReadToEnd();
                                Trace.WriteLine("[cshell][ex]" + excep);
                            }

                            ss.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return e.Message;
            }
        }
    }
}
