/*
 * Calls a set of remote operations over HTTP POST, each wrapping its arguments in a small XML
 * document and reading back a typed result. Each public method builds the request in a
 * MemoryStream with XmlTextWriter, turns it into a string, and hands it to HttpPost along with the
 * result type and the response element name, which is the request element name plus "Result".
 * HttpPost adds a header derived from the farm key, sends the body, and passes the request to
 * GetObjectFromResponse, which finds that element and deserializes it with DataContractSerializer.
 * The only state is the access point and the farm key, written in the constructor and read by
 * every call.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace user
{
    /// <summary>
    /// Both fields are written only in the constructor, so an instance keeps the same server and
    /// key for all of its calls.
    /// </summary>
    public class FriendCluster
    {

        /// <summary>
        /// Base address placed before every operation path with plain concatenation. For example,
        /// an access point A gives A + "/namespace/n.svc/menumtenants", so a trailing slash on A
        /// would produce a double slash.
        /// </summary>
        private string mAccessPoint;
        /// <summary>
        /// Returned by GetFarmId; when it is null or empty, HttpPost sends no x-glad-farmkey
        /// header.
        /// </summary>
        private string mFarmKey;
        /// <summary>
        /// Stores both values without checks; a null access point still concatenates, because C#
        /// string concatenation treats null as empty.
        /// </summary>
        public            FriendCluster(String AccessPoint, String FarmKey)
        {
            mAccessPoint = AccessPoint;
            mFarmKey = FarmKey;
        }

        /// <summary>
        /// Returns the deserialized GetUserNamedValueSettingsResult element, or null when sending
        /// fails, the element is absent, or a WebException occurs while reading the response.
        /// </summary>
        public UserNamedValuesResult GetUserNamedValueSettings(string UserGuid)
        {
            // This instance only supplies the type passed to HttpPost; the cast below replaces it,
            // so callers never receive it.
            UserNamedValuesResult v = new UserNamedValuesResult();
            string uri = mAccessPoint + "/namespace/n.svc/getusernamedvalue";
            string xmlReqBodyTag = "GetUserNamedValueSettings";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                    w.WriteElementString("UserGuid", UserGuid);



                    w.WriteEndElement();
                    w.WriteEndDocument();
                    // Flush moves the buffered XML into the stream before rewinding. Without the
                    // Seek, the reader would start at the end and ReadToEnd would return an empty
                    // body.
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        // The expected response element name is derived from the request tag, here
                        // GetUserNamedValueSettingsResult.
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        // On a WebException, HttpPost returns the exception message as a string,
                        // and the as cast turns that string, or a null, into a null result.
                        v = (obj as UserNamedValuesResult);
                    }
                    w.Close();
                }
            }
            return v;

        }

        /// <summary>
        /// Lists tenants without taking any arguments.
        /// </summary>
        public EnumTenantsResult MEnumTenants()
        {
            EnumTenantsResult v = new EnumTenantsResult();
            string uri = mAccessPoint + "/namespace/n.svc/menumtenants";
            string xmlReqBodyTag = "MEnumTenants";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    // The request element has no children, only its namespace declaration, so the
                    // body carries no arguments.
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                  

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        v = (obj as EnumTenantsResult);
                    }
                    w.Close();
                }
            }
            return v;

        }


        /// <summary>
        /// The URI path menumusers and the tag MEnumTenantUser are independent strings. The
        /// response is looked up under MEnumTenantUserResult, not under the path name.
        /// </summary>
        public EnumUserResult MEnumTenantUser(string DomainId)
        {
            EnumUserResult v = new EnumUserResult();
            string uri = mAccessPoint + "/namespace/n.svc/menumusers";
            string xmlReqBodyTag = "MEnumTenantUser";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                    // DomainId is written verbatim as a string here, while MGetRecentAuditTrace
                    // takes a Guid for the element with the same name.
                    w.WriteElementString("DomainId", DomainId);

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        v = (obj as EnumUserResult);
                    }
                    w.Close();
                }
            }
            return v;

        }

        /// <summary>
        /// Asks for the team folders of one tenant.
        /// </summary>
        public ShareResult MGetTeamFolders(Guid TenantId)
        {
            ShareResult v = new ShareResult();
            string uri = mAccessPoint + "/namespace/n.svc/mgetteamfolders";
            string xmlReqBodyTag = "MGetTeamFolders";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                    // Guid.ToString() writes the hyphenated 36-character form
                    // xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
                    w.WriteElementString("TenantId", TenantId.ToString());

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        v = (obj as ShareResult);
                    }
                    w.Close();
                }
            }
            return v;

        }

        /// <summary>
        /// Fetches the ACL entries of one team folder, identified by Guid.
        /// </summary>
        public ACLResult MGetTeamFolderAcls(Guid TeamFolderId)
        {
            ACLResult v = new ACLResult();
            string uri = mAccessPoint + "/namespace/n.svc/mgetteamfolderacls";
            string xmlReqBodyTag = "MGetTeamFolderAcls";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                    w.WriteElementString("TeamFolderId", TeamFolderId.ToString());

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        v = (obj as ACLResult);
                    }
                    w.Close();
                }
            }
            return v;

        }

        // UserId is a string per schema
        public PeerShareResult MEnumPeerhare(string  UserId)
        {
            // The request tag is spelled MEnumPeerhare, so the response must arrive as
            // MEnumPeerhareResult for it to be found.
            PeerShareResult v = new PeerShareResult();
            string uri = mAccessPoint + "/namespace/n.svc/menumpeershare";
            string xmlReqBodyTag = "MEnumPeerhare";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                    w.WriteElementString("UserId", UserId);

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        v = (obj as PeerShareResult);
                    }
                    w.Close();
                }
            }
            return v;

        }

        // UserId is a string not Guid in the api!
        public PeerACLResult MPeerEnumShareACL(string UserId, string PathLocation)
        {
            // Sends the user and a path, in that order, to the menumpeershareacl operation.
            PeerACLResult v = new PeerACLResult();
            string uri = mAccessPoint + "/namespace/n.svc/menumpeershareacl";
            string xmlReqBodyTag = "MPeerEnumShareACL";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                    // Element order follows the write order, UserId before PathLocation.
                    w.WriteElementString("UserId", UserId);
                    w.WriteElementString("PathLocation", PathLocation);

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        v = (obj as PeerACLResult);
                    }
                    w.Close();
                }
            }
            return v;

        }

        /// <summary>
        /// TenantId is a string here and is written as given, unlike MGetTeamFolders, which formats
        /// a Guid.
        /// </summary>
        public EnumDeviceResult MGetTenantDevices(string TenantId)
        {
            EnumDeviceResult v = new EnumDeviceResult();
            string uri = mAccessPoint + "/namespace/n.svc/mgettenantdevices";
            string xmlReqBodyTag = "MGetTenantDevices";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");
                    w.WriteElementString("TenantId", TenantId);
                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        v = (obj as EnumDeviceResult);
                    }
                    w.Close();
                }
            }
            return v;

        }

        /// <summary>
        /// Finds the files a user has marked with one tag; the tag text is written as is.
        /// </summary>
        public EnumFileTagsResult MEnumTagedFiles(string UserId, string Tag)
        {
            EnumFileTagsResult v = new EnumFileTagsResult();
            string uri = mAccessPoint + "/namespace/n.svc/menumtagedfiles";
            string xmlReqBodyTag = "MEnumTagedFiles";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                    // XmlTextWriter escapes markup characters in these values, so a tag such as
                    // a<b travels as a&lt;b.
                    w.WriteElementString("UserId", UserId);
                    w.WriteElementString("Tag",    Tag);

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        v = (obj as EnumFileTagsResult);
                    }
                    w.Close();
                }
            }
            return v;

        }


        /// <summary>
        /// Requests up to a count of changes for a user, positioned by ChangeId.
        /// </summary>
        public TallanorChangesResult MGetUserChanges(Guid UserId, int count, long ChangeId)
        {
            TallanorChangesResult v = new TallanorChangesResult();
            string uri = mAccessPoint + "/namespace/n.svc/mgetuserchanges";
            string xmlReqBodyTag = "MGetUserChanges";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                    w.WriteElementString("UserId", UserId.ToString());
                    // Both numbers go out as decimal text. For example, count 50 and ChangeId 1200
                    // become <count>50</count><ChangeId>1200</ChangeId>, and the element name
                    // count is lower case, which matters because XML names are case-sensitive.
                    w.WriteElementString("count",  count.ToString());
                    w.WriteElementString("ChangeId", ChangeId.ToString());

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result");
                        v = (obj as TallanorChangesResult);
                    }
                    w.Close();
                }
            }
            return v;

        }

        /// <summary>
        /// Only this method passes its own timeout to HttpPost.
        /// </summary>
        public TallanorAuditResult MGetRecentAuditTrace(Guid  DomainId, string OldTime)
        {
            TallanorAuditResult v = new TallanorAuditResult();
            string uri = mAccessPoint + "/namespace/n.svc/mgetrecentaudit";
            string xmlReqBodyTag = "MGetRecentAuditTrace";

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement(xmlReqBodyTag, "http://tempuri.org/");

                    w.WriteElementString("DomainId", DomainId.ToString());
                    // OldTime is forwarded unparsed, so its format is whatever the caller
                    // supplies.
                    w.WriteElementString("OldTime", OldTime);

                    w.WriteEndElement();
                    w.WriteEndDocument();
                    w.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String body = reader.ReadToEnd();
                        // 20*60*1000 is 1,200,000 milliseconds, which is twenty minutes, and it
                        // replaces the WebRequest default for this call only.
                        object obj = this.HttpPost(uri, body, v.GetType(), xmlReqBodyTag + "Result", 20*60*1000);
                        v = (obj as TallanorAuditResult);
                    }
                    w.Close();
                }
            }
            return v;

        }


        /// <summary>
        /// Ignores uri and returns the constructor's farm key for every request.
        /// </summary>
        private string GetFarmId(string uri)
        {
            return mFarmKey;
        }


        /// <summary>
        /// Sends body as an XML POST to uri and returns either the deserialized object, null, or a
        /// WebException message string. Callers tell these apart only through their as cast.
        /// </summary>
        private object HttpPost(string uri, string body, Type ObjectType, string ObjectTag, int timeOut = -1)
        {
            WebRequest webRequest = WebRequest.Create(uri);

            // -1 keeps the WebRequest default timeout; any other value, in milliseconds, replaces
            // it.
            if (timeOut != -1)
                webRequest.Timeout = timeOut;

            webRequest.ContentType = "application/xml; charset=utf-8";
            webRequest.Method = "POST";

            string farmId = GetFarmId(uri);



            if (!string.IsNullOrEmpty(farmId))
            {
                // Joins the farm key and the current UTC time, in the "u" pattern yyyy-MM-dd
                // HH:mm:ssZ, with a newline. The text is rebuilt per request, so each header
                // carries its own send time.
                string encrypt = farmId + "\n" + DateTime.Now.ToUniversalTime().ToString("u");
                // The output of AccessTicket.Encrypt becomes the header value.
                webRequest.Headers["x-glad-farmkey"] = AccessTicket.Encrypt(encrypt, 1);
            }

            // The body is re-encoded to UTF-8 bytes so that ContentLength counts bytes rather than
            // characters, since a non-ASCII character takes more than one byte.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
            Stream requestStream = null;

            try
            {
                // The length is set before the request stream is opened, because the request needs
                // it before writing starts.
                webRequest.ContentLength = bytes.Length;
                requestStream = webRequest.GetRequestStream();

                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Flush();
            }
            catch (WebException ex)
            {
                Trace.WriteLine("failed : " + ex.Message);
                // A send failure returns the message string in place of a result, so
                // GetObjectFromResponse is never reached.
                return ex.Message;
            }
            finally
            {
                if (requestStream != null)
                {
                    // Closes the request stream on both success and failure; the response is read
                    // only after this.
                    requestStream.Close();
                }
            }

            return GetObjectFromResponse(ObjectType, ObjectTag, webRequest);
        }

        /// <summary>
        /// Reads the response, moves forward to the first start element named ObjectTag, and
        /// deserializes from there. It returns null when there is no response, no stream, or no
        /// such element.
        /// </summary>
        private static object GetObjectFromResponse(Type ObjectType, string ObjectTag, WebRequest webRequest)
        {
            WebResponse response = null;
            try
            {
                // GetResponse waits for the reply, and HTTP error statuses surface as
                // WebException, handled below.
                using (response = webRequest.GetResponse())
                {
                    if (response == null)
                    {
                        return null;
                    }

                    var xmlReader = response.GetResponseStream();

                    if (xmlReader == null)
                    {
                        return null;
                    }

                    using (XmlTextReader reader = new XmlTextReader(xmlReader))
                    {
                        // With no resolver, external DTDs or entities referenced by the response
                        // are not fetched.
                        reader.XmlResolver = null;
                        bool foundRightTag = false;

                        while (reader.Read())
                        {
                            // Only the element name is compared, for example
                            // MGetTeamFoldersResult; anything before it in the response is
                            // skipped.
                            if (reader.IsStartElement(ObjectTag))
                            {
                                foundRightTag = true;
                                break;
                            }
                        }

                        // A reply without the expected element yields null rather than an
                        // exception.
                        if (!foundRightTag)
                        {
                            return null;
                        }

                        DataContractSerializer dcs = new DataContractSerializer(ObjectType, ObjectTag, "http://tempuri.org/");
                                                               
                        // Exceptions other than WebException, such as a content mismatch during
                        // deserialization, are not caught here and reach the caller.
                        return dcs.ReadObject(reader);
                    }

                }
            }
            catch (WebException wex)
            {
                 Trace.WriteLine("[MT]failed " + wex.Message);
                 // As in HttpPost, the message string replaces the result, so the caller's as cast
                 // yields null.
                 return wex.Message;
            }

        }


    }
}
