/*
 * Sends one service call as an HTTP POST and maps the reply to T. Execute writes an XML body: a
 * root element named after the function, with one child element for each parameter. HttpPost sends
 * that body with the extra headers and an optional bearer token. GetObjectFromResponse reads the
 * reply as JSON, using a type named after the function plus "Result". Network failures are thrown
 * back to the caller. Other HTTP errors come back as the exception's message string, so Execute
 * then returns default(T).
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Web;
using System.Reflection;
using System.Runtime.Serialization.Json;
using user;
using System.Diagnostics;

namespace PelleNex
{
    public class PostRequestXMLJSON<T>
    {
        /// <summary>
        /// Namespace of the request's root element.
        /// </summary>
        public const string defaultns = "http://tempuri.org/";
        /// <summary>
        /// Parameters are written in the order added. Duplicate names give duplicate elements.
        /// </summary>
        private List<user.NamedValue> mParas = new List<user.NamedValue>();
        private string mAccessPoint;
        private string mWebFunc;
        /// <summary>
        /// Used both as the root element name and as the prefix of the result type name.
        /// </summary>
        private string mFunc;
        //header name and value pairs
        private List<user.NamedValue> mHeaders
                    = new List<user.NamedValue>();

        //ctor
        public PostRequestXMLJSON(string AccessPoint, string WebFuncName, string FuncName)
        {
            mAccessPoint = AccessPoint;
            mWebFunc = WebFuncName;
            mFunc = FuncName;
        }
        //add a parameter name and value pair
        public void AddPara(string Name, string Value)
        {
            user.NamedValue nv = new user.NamedValue();
            nv.Name = Name;
            nv.Value = Value;
            mParas.Add(nv);
        }
        //add a header name and value pair
        public void AddHeader(string Name, string Value)
        {
            user.NamedValue nv = new user.NamedValue();
            nv.Name = Name;
            nv.Value = Value;
            mHeaders.Add(nv);
        }
        //commit post
        public T Execute()
        {
            // For access point A and web function F, the URL is A/namespace/n.svc/F.
            string url = mAccessPoint + "/namespace/n.svc/" 
                    + mWebFunc;
            string body = mFunc;
            T t = default(T);
            using (MemoryStream requestMem = new MemoryStream())
            {
                using (XmlTextWriter requestWriter =
                        new XmlTextWriter(requestMem, new UTF8Encoding()))
                {
                    requestWriter.WriteStartDocument();
                    // Example: with FuncName GetX and parameter a=1, the body is a GetX element
                    // holding an element a with text 1.
                    requestWriter.WriteStartElement(body, defaultns);
                    foreach (NamedValue nv in mParas)
                    {
                        // The writer escapes each value as XML text. A null value writes an empty
                        // element.
                        requestWriter.WriteElementString(nv.Name, nv.Value);
                    }
                    requestWriter.WriteEndElement();
                    requestWriter.WriteEndDocument();
                    requestWriter.Flush();

                    //seek to beginning
                    requestMem.Seek(0, SeekOrigin.Begin);
                    using (StreamReader sr = new StreamReader(requestMem))
                    {
                        //body str
                        string bodyStr = sr.ReadToEnd();
                        //return
                        object o = HttpPost(url, bodyStr, 
                                    typeof(T), body + "Result");
                        // HttpPost may return an error message string or null. Either one fails
                        // this test, so the method returns default(T). The exception is when T is
                        // string: then the message itself is returned.
                        if (o is T)
                        {
                            t = (T)o;
                        }
                    }
                    requestWriter.Close();
                }
            }
            return t;
        }

        //post
        public object HttpPost(string uri, 
                        string body, 
                        Type ObjectType,
                        string ObjectTag,
                        int timeOut = -1)
        {
            GTrace.TraceI("[HttpPostXMLJSON]" + uri);
            WebRequest webReq = WebRequest.Create(uri);
            // -1 keeps WebRequest's own default timeout; any other value is in milliseconds.
            if (timeOut != -1)
            {
                webReq.Timeout = timeOut;
            }
            // The request is XML, while the response is read as JSON below.
            webReq.ContentType = "application/xml; charset=utf-8";
            webReq.Method = "POST";
            if (mHeaders != null)
            {
                //add headers to request
                foreach (user.NamedValue nv in mHeaders)
                {
                    // Setting by name replaces an earlier header with the same name, so the last
                    // one added wins.
                    webReq.Headers[nv.Name] = nv.Value;
                }
            }
            if (!string.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
            {
                // Set after the custom headers, so this overrides any Authorization header added
                // through AddHeader.
                webReq.Headers["Authorization"] 
                        = "Bearer " + NamespaceAPIBase.AppProxyToken;
            }
            // ContentLength must be the byte count, not the character count. For example, "é" is
            // one character but two UTF-8 bytes.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
            Stream requestStream = null;
            try
            {
                webReq.ContentLength = bytes.Length;
                requestStream = webReq.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Flush();
            }
            catch (System.Net.WebException ex)
            {
                GTrace.TraceException(
                    "[HttpPostXMLJSON]" + uri, ex);
                // Connection and name resolution failures go to the caller as exceptions. Other
                // send errors are returned as a message string without waiting for a response.
                if (ex.Status == WebExceptionStatus.ConnectFailure
                    || ex.Status == WebExceptionStatus.NameResolutionFailure
                    || ex.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                {
                    //exception
                    throw ex;
                }
                //http error, return message
                return ex.Message;
            }
            finally
            {
                // Runs on both the success and the error path, so the request stream is closed
                // before the response is read.
                if (requestStream != null)
                {
                    requestStream.Close();
                }
            }
            GTrace.TraceI("[HttpPostXMLJSON]" + uri
                    + ", before get response");
            return GetObjectFromResponse(ObjectType, ObjectTag, webReq);
        }

        //function to retrieve values
        private static object GetObjectFromResponse(
                Type ObjectType,
                string ObjectTag,
                WebRequest webRequest)
        {
            //response
            WebResponse response = null;
            try
            {
                // The using block disposes the response on every return path, including the early
                // null returns.
                using (response = webRequest.GetResponse())
                {
                    //no response , sys error
                    if (response == null)
                    {
                        GTrace.TraceI("[Getresponse]" + ObjectTag
                                + ", bad response");
                        return null;
                    }
                    Stream respStream = response.GetResponseStream();
                    if (respStream == null)
                    {
                        GTrace.TraceI("[Getresponse]" + ObjectTag
                                + ", bad response stream");
                        return null;
                    }
                    //type required by the call , there are 
                    //some special lists and strings.
                    DataContractJsonSerializer js =
                                new DataContractJsonSerializer(
                                typeof(user.Result).Assembly.GetType(
                                    "user." + ObjectTag));
                    // The JSON type is found by the name "user." plus ObjectTag in the assembly
                    // that holds user.Result. The server's result name must therefore match a type
                    // there, for example user.GetXResult.
                    return js.ReadObject(respStream);
                }
            }
            catch (System.Net.WebException ex)
            {
                //network errors
                if (ex.Status == WebExceptionStatus.ConnectFailure
                    || ex.Status == WebExceptionStatus.NameResolutionFailure
                    || ex.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                {
                    //exception
                    GTrace.TraceException(
                            "[HttpPostXMLJSON][ex]before get response", ex);
                    // Same network failure set as in HttpPost, rethrown after tracing.
                    throw ex;
                }
                //http error, trace the response and return message
                try
                {
                    // The error body is read only for tracing. If there is no response, for
                    // example after a timeout, or reading fails, the empty catch below swallows
                    // it.
                    using (Stream respStream = ex.Response.GetResponseStream())
                    {
                        using (StreamReader respReader = new StreamReader(respStream))
                        {
                            string ErrStr = respReader.ReadToEnd();
                            Trace.WriteLine("[cshell][ex]" + ErrStr);
                        }
                        respStream.Close();
                    }
                }
                catch (Exception)
                {
                }
                // The HTTP error becomes a string result. Execute's type test then gives
                // default(T) unless T is string.
                return ex.Message;
            }
        }
    }//end of class
}
