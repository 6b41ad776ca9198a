/*
 * Builds small XML request documents, posts them over HTTP and turns the XML reply into a typed
 * result object. Each of the four request builders writes a root element in the tempuri namespace
 * with one child element per argument, reads the document back as a string, and hands it to
 * HttpPost with the expected result type and the tag of the result element. HttpPost sends the
 * body as UTF-8, then GetObjectFromResponse scans the reply for that tag and deserializes from
 * there with DataContractSerializer. A WebException in either step comes back as its message
 * string, which the builders fold into a result with Success false and the message as Reason.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace user
{
    public class RemoteCluster
    {
        /// <summary>
        /// Used both as the namespace of each request root element and as the namespace the
        /// deserializer expects on the reply element, so the service must answer in this namespace.
        /// </summary>
        private const string defaultns = "http://tempuri.org/";

        /// <summary>
        /// ExtDn serves twice, as the base of the URL and as a field in the body; the bool is sent
        /// as "True" or "False" because ToString is used.
        /// </summary>
        public static Result EnableDisableRemoteAdmin(string ExtDn, string Email, string Password, bool EnableDisable)
        {
            string uri = ExtDn + "/namespace/n.svc/enabledisableremoteadmin";
            using (MemoryStream stream = new MemoryStream())
            {
                // The parameterless UTF8Encoding writes no byte order mark, so the string read
                // back later starts directly with the XML declaration.
                using (XmlTextWriter textWriter = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("EnableDisableRemoteAdmin", defaultns);
                    textWriter.WriteElementString("ExtDn", ExtDn);
                    textWriter.WriteElementString("Email", Email);
                    textWriter.WriteElementString("Password", Password);
                    textWriter.WriteElementString("EnableDisable", EnableDisable.ToString());
                    textWriter.WriteEndElement();

                    textWriter.WriteEndDocument();
                    // Flush pushes the writer's buffered output into the MemoryStream; without it
                    // the stream could be empty or cut short when read.
                    textWriter.Flush();

                    // Rewinds to the start, since writing left the position at the end and
                    // ReadToEnd would otherwise return an empty string.
                    stream.Seek(0, SeekOrigin.Begin);
                    using (StreamReader inStream = new StreamReader(stream))
                    {
                        string body = inStream.ReadToEnd();
                        // Serves two roles: it supplies the Type for deserialization and becomes
                        // the failure result when the reply is not a Result.
                        Result tempResult = new Result();

                        object retobj = HttpPost(uri, body, tempResult.GetType(), "EnableDisableRemoteAdminResult");
                        Result result = retobj as Result;
                        // Null here means either a WebException message string came back, giving
                        // that message as Reason, or HttpPost returned null (no reply stream or no
                        // matching tag), leaving Reason null.
                        if (result == null)
                        {
                            tempResult.Success = false;
                            tempResult.Reason = retobj as string;
                            return tempResult;
                        }
                        textWriter.Close();
                        return retobj as Result;
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as EnableDisableRemoteAdmin, but the body carries Scope instead of ExtDn, so
        /// ExtDn only forms the URL.
        /// </summary>
        public static Result EnableDisableRemoteAdminEx(string ExtDn, String Scope, string Email, string Password, bool EnableDisable)
        {
            string uri = ExtDn + "/namespace/n.svc/enabledisableremoteadminex";
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter textWriter = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("EnableDisableRemoteAdminEx", defaultns);    
                    textWriter.WriteElementString("Scope", Scope);
                    textWriter.WriteElementString("Email", Email);
                    textWriter.WriteElementString("Password", Password);
                    textWriter.WriteElementString("EnableDisable", EnableDisable.ToString());
                    textWriter.WriteEndElement();

                    textWriter.WriteEndDocument();
                    textWriter.Flush();

                    stream.Seek(0, SeekOrigin.Begin);
                    using (StreamReader inStream = new StreamReader(stream))
                    {
                        string body = inStream.ReadToEnd();
                        Result tempResult = new Result();

                        object retobj = HttpPost(uri, body, tempResult.GetType(), "EnableDisableRemoteAdminExResult");
                        Result result = retobj as Result;
                        if (result == null)
                        {
                            tempResult.Success = false;
                            tempResult.Reason = retobj as string;
                            return tempResult;
                        }
                        textWriter.Close();
                        return retobj as Result;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the same four fields as EnableDisableRemoteAdmin but expects a QueryClusterResult
        /// under the QueryClusterResult tag.
        /// </summary>
        public static QueryClusterResult QueryCluster(string ExtDn, string Email, string Password, bool EnableDisable)
        {
            string uri = ExtDn + "/namespace/n.svc/querycluster";
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter textWriter = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("QueryCluster", defaultns);
                    textWriter.WriteElementString("ExtDn", ExtDn);
                    textWriter.WriteElementString("Email", Email);
                    textWriter.WriteElementString("Password", Password);
                    textWriter.WriteElementString("EnableDisable", EnableDisable.ToString());
                    textWriter.WriteEndElement();

                    textWriter.WriteEndDocument();
                    textWriter.Flush();

                    stream.Seek(0, SeekOrigin.Begin);
                    using (StreamReader inStream = new StreamReader(stream))
                    {
                        string body = inStream.ReadToEnd();
                        QueryClusterResult tempResult = new QueryClusterResult();

                        object retobj = HttpPost(uri, body, tempResult.GetType(), "QueryClusterResult");
                        QueryClusterResult result = retobj as QueryClusterResult;
                        if (result == null)
                        {
                            tempResult.Success = false;
                            tempResult.Reason = retobj as string;
                            return tempResult;
                        }
                        textWriter.Close();
                        return retobj as QueryClusterResult;
                    }
                }
            }
        }

        /// <summary>
        /// urlIn is only the base address; the cluster id goes out as the ClusterId element and the
        /// reply is read as a Result under XmlLocalizeResult.
        /// </summary>
        public static Result Report_LocalizeString(string urlIn, string UpdateTime, string UpdateUser,
            string FileName, string StringKey, string StringValue, string LangId, string self_clusterid)
        {
            string uri = urlIn + "/xmllocalize";
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter textWriter = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("XmlLocalize", defaultns);
                    textWriter.WriteElementString("UpdateTime", UpdateTime);
                    textWriter.WriteElementString("UpdateUser", UpdateUser);
                    textWriter.WriteElementString("FileName", FileName);
                    textWriter.WriteElementString("StringKey", StringKey);
                    textWriter.WriteElementString("StringValue", StringValue);
                    textWriter.WriteElementString("LangId", LangId);
                    textWriter.WriteElementString("ClusterId", self_clusterid);
                    textWriter.WriteEndElement();

                    textWriter.WriteEndDocument();
                    textWriter.Flush();

                    stream.Seek(0, SeekOrigin.Begin);
                    using (StreamReader inStream = new StreamReader(stream))
                    {
                        string body = inStream.ReadToEnd();
                        Result tempResult = new Result();

                        object retobj = HttpPost(uri, body, tempResult.GetType(), "XmlLocalizeResult");
                        Result result = retobj as Result;
                        if (result == null)
                        {
                            tempResult.Success = false;
                            tempResult.Reason = retobj as string;
                            return tempResult;
                        }
                        textWriter.Close();
                        return retobj as Result;
                    }
                }
            }
        }
        /// <summary>
        /// Returns one of three things: the deserialized object of ObjectType, null, or a string
        /// holding a WebException message, so callers must test the type of what comes back; a
        /// timeOut of -1 keeps the request's default timeout.
        /// </summary>
        public static object HttpPost(string uri, string body, Type ObjectType, string ObjectTag, int timeOut = -1)
        {
            WebRequest webRequest = WebRequest.Create(uri);
            if (timeOut != -1)
                webRequest.Timeout = timeOut;
            webRequest.ContentType = "application/xml; charset=utf-8";
            webRequest.Method = "POST";

            // ContentLength must be the byte count rather than the character count; for example
            // "é" is one character but two UTF-8 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(body);

            Stream outputStream = null;
            try
            {
                webRequest.ContentLength = bytes.Length;
                outputStream = webRequest.GetRequestStream();
                outputStream.Write(bytes, 0, bytes.Length);
                outputStream.Flush();
            }
            catch (WebException ex)
            {
                // Only WebException is caught while sending; any other exception raised here
                // reaches the caller.
                System.Diagnostics.Trace.WriteLine("[HttpPost]:" + uri + "," + ex.Message);
                System.Diagnostics.Trace.WriteLine("failed : " + ex.Message);
                return ex.Message;
            }
            finally
            {
                // The request stream is closed whether or not writing succeeded, and before the
                // response is requested.
                if (outputStream != null)
                {
                    outputStream.Close();
                }
            }
            return GetObjectFromResponse(ObjectType, ObjectTag, webRequest);
        }

        /// <summary>
        /// Reads the reply, moves forward to the first start element named ObjectTag and
        /// deserializes from that position.
        /// </summary>
        private static object GetObjectFromResponse(Type ObjectType, string ObjectTag, WebRequest webRequest)
        {
            WebResponse webResponse = null;
            try
            {
                using (webResponse = webRequest.GetResponse())
                {
                    // A null response or stream yields null, which the request builders turn into
                    // a failed result with no Reason.
                    if (webResponse == null)
                    {
                        return null;
                    }
                    Stream responseStream = webResponse.GetResponseStream();

                    if (responseStream == null)
                    {
                        return null;
                    }
                    using (XmlTextReader reader = new XmlTextReader(responseStream))
                    {
                        // With no resolver, external resources the reply refers to, such as a DTD,
                        // are not fetched.
                        reader.XmlResolver = null;
                        bool start = false;
                        while (reader.Read())
                        {
                            // IsStartElement compares the element's qualified Name, so a prefixed
                            // reply element would not match an unprefixed tag; breaking out leaves
                            // the reader on the matched element.
                            if (reader.IsStartElement(ObjectTag))
                            {
                                start = true;
                                break;
                            }
                        }
                        if (!start)
                        {
                            return null;
                        }
                        // Root name and namespace must match the element the reader sits on;
                        // ReadObject consumes that element and its content, and a mismatch raises
                        // an exception that this method does not catch.
                        var ser = new DataContractSerializer(ObjectType, ObjectTag, defaultns);
                        return ser.ReadObject(reader);
                    }
                }
            }
            catch (WebException ex)
            {
                System.Diagnostics.Trace.WriteLine("[GetObjectFromResponse]:" + ex.Message);
                System.Diagnostics.Trace.WriteLine("failed " + ex.Message);
                return ex.Message;
            }
        }
    }
}
