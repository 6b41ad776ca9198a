/*
 * Client for a remote user, tenant and file service reached over HTTP. Each public method turns
 * its arguments into one request and returns a typed result object built from the reply.
 * Administrative calls write a small XML document in memory and POST it; the document's root
 * element is named after the operation and sits in the defaultns namespace. Path-based file calls
 * instead set instance members such as x_glad_altpath and send no body. Every public method goes
 * through RequestService, which appends an operation name to UserEndPoint, calls AddHeaders, sends
 * the request and parses a JSON, XML or text reply into a user.Result subclass. Because the
 * x_glad_* members live on the instance and are not reset afterwards, each call can see what an
 * earlier one left set, and overlapping calls on one instance can overwrite each other's settings.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Xml;
using System.Security.Cryptography;
using System.Collections.Generic;
using user;

namespace LorneVan
{
    /// <summary>
    /// Wraps each remote operation in one public method. Most methods differ only in the element
    /// names they write, the operation name they post to and the result type they request. Send and
    /// parse failures come back inside the result object, while a few argument errors throw to the
    /// caller before anything is sent.
    /// </summary>
    public class WcfClientLibGCE2 : WcfClientLibBase
    {
        /// <summary>
        /// Lowercase boolean text used in request bodies and in the x_glad_copyonly and
        /// x_glad_disable_shares members. bool.ToString() would produce "True" or "False" with a
        /// capital letter, so every flag in this class is written through these two constants
        /// instead.
        /// </summary>
        protected const string TRUE = "true";
        protected const string FALSE = "false";
        /// <summary>
        /// Reason given when JsonParser.Decode returns null for a reply body, so callers can tell
        /// an empty decode apart from a transport error message.
        /// </summary>
        private const string JSONISNULLERROR = "JSON Object NULL";

        /// <summary>
        /// The member names double as HTTP verbs, because RequestService assigns reqType.ToString()
        /// to request.Method. Renaming a member therefore changes the verb sent on the wire. Only
        /// POST and PUT get a request body or a ContentLength.
        /// </summary>
        enum RequestType
        {
            GET,
            POST,
            PUT,
            DELETE,
        };
        /// <summary>
        /// Picks how RequestService reads the reply. JSON goes through JsonParser and FromJson. XML
        /// goes through XmlDocument and FromXML. TEXT also loads the body as XML, but keeps only
        /// the first node's text as Context and forces Success to true.
        /// </summary>
        enum ResponseType
        {
            JSON,
            XML,
            TEXT,
        };


        /// <summary>
        /// Lists a remote directory. The path travels in the x_glad_altpath member rather than in a
        /// body, and a GET on jsondir returns a DirResult. MkDir and RmDir hit the same operation
        /// name with PUT and DELETE, so the verb alone selects the action.
        /// </summary>
        public user.DirResult Dir(string Path)
        {
            this.x_glad_altpath = Path;
            return RequestService<user.DirResult>("jsondir", RequestType.GET, null, true, ResponseType.JSON);
        }

        public user.Result MkDir(string Path)
        {
            this.x_glad_altpath = Path;
            // The PUT here is sent with ContentLength 0 and no body, because requestContent is
            // null.
            return RequestService<user.Result>("jsondir", RequestType.PUT, null, true, ResponseType.JSON);
        }

        public user.Result RmDir(string Path)
        {
            this.x_glad_altpath = Path;
            return RequestService<user.Result>("jsondir", RequestType.DELETE, null, true, ResponseType.JSON);
        }

        /// <summary>
        /// Uses jsonfile rather than jsondir, so deleting a file and removing a folder are separate
        /// operations even though both send DELETE with only x_glad_altpath set.
        /// </summary>
        public user.Result DeleteFile(string Path)
        {
            this.x_glad_altpath = Path;
            return RequestService<user.Result>("jsonfile", RequestType.DELETE, null, true, ResponseType.JSON);
        }

        /// <summary>
        /// RenameFile and CopyFile send identical requests to jsonmove, except that x_glad_copyonly
        /// is FALSE here and TRUE in CopyFile. RenameFolder and CopyFolder repeat the same scheme
        /// on jsonmovefolderfiles.
        /// </summary>
        public user.Result RenameFile(string Path, string NewName)
        {
            this.x_glad_altpath = Path;
            this.x_glad_newname = NewName;
            // Set on every call because the member stays on the instance. Without this line, a
            // RenameFile after a CopyFile would still carry TRUE and copy instead of move.
            this.x_glad_copyonly = FALSE;
            return RequestService<user.Result>("jsonmove", RequestType.PUT, null, true, ResponseType.JSON);
        }

        public user.Result CopyFile(string Path, string NewName)
        {
            this.x_glad_altpath = Path;
            this.x_glad_newname = NewName;
            this.x_glad_copyonly = TRUE;
            return RequestService<user.Result>("jsonmove", RequestType.PUT, null, true, ResponseType.JSON);
        }

        public user.Result RenameFolder(string Path, string NewName)
        {
            this.x_glad_altpath = Path;
            this.x_glad_newname = NewName;
            this.x_glad_copyonly = FALSE;
            // Same three members as RenameFile, but posted to the folder operation, so the whole
            // folder is moved rather than a single file.
            return RequestService<user.Result>("jsonmovefolderfiles", RequestType.PUT, null, true, ResponseType.JSON);
        }

        public user.Result CopyFolder(string Path, string NewName)
        {
            this.x_glad_altpath = Path;
            this.x_glad_newname = NewName;
            this.x_glad_copyonly = TRUE;
            return RequestService<user.Result>("jsonmovefolderfiles", RequestType.PUT, null, true, ResponseType.JSON);
        }

        // this one is silent rename.
        public user.Result RealRenameFile(string Path, string NewName)
        {
            // Unlike RenameFile, this method does not assign x_glad_copyonly, so it keeps whatever
            // value the last move or copy call on this instance left. It posts to jsonrename
            // instead of jsonmove.
            this.x_glad_altpath = Path;
            this.x_glad_newname = NewName;
            return RequestService<user.Result>("jsonrename", RequestType.PUT, null, true, ResponseType.JSON);
        }

        /// <summary>
        /// GET and PUT on jsonsession tell a download session apart from an upload session. Only
        /// the download side asks for the DownloadResult type; the upload side gets a plain Result.
        /// </summary>
        public user.DownloadResult CreateDownloadSession(string Path)
        {
            this.x_glad_altpath = Path;
            return RequestService<user.DownloadResult>("jsonsession", RequestType.GET, null, true, ResponseType.JSON);
        }

        public user.Result CreateUploadSession(string Path)
        {
            this.x_glad_altpath = Path;
            return RequestService<user.Result>("jsonsession", RequestType.PUT, null, true, ResponseType.JSON);
        }

        /// <summary>
        /// Reads the reply as TEXT, so the body must be well-formed XML and its first node's text
        /// becomes the returned string. On any failure the method still returns Context as a fresh
        /// user.Result holds it, and Success and Reason are dropped, so the caller cannot see the
        /// error.
        /// </summary>
        public string HelloWorld()
        {
            user.Result result = RequestService<user.Result>("helloworld", RequestType.GET, null, true, ResponseType.TEXT);
            return result.Context;
        }

        /// <summary>
        /// Builds the POST body with the pattern every later administrative method repeats. An
        /// XmlTextWriter over a MemoryStream writes a declaration, then one root element in
        /// defaultns with one child element per argument. The bytes are read back as a string, and
        /// RequestService re-encodes that string as UTF-8 for sending.
        /// </summary>
        public user.WebRawTicketResult GetWebRawTicket(string Uri)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                // UTF8Encoding built with its default constructor writes no byte-order mark, so
                // the stream holds only the declaration and the elements.
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                // WriteStartDocument emits the XML declaration; with a writer over a stream, the
                // declaration names the writer's encoding.
                xtw.WriteStartDocument();

                xtw.WriteStartElement("GetRawWebAppTicket", defaultns);

                // WriteElementString escapes characters such as < and & in the Uri text, so any
                // string can be sent without breaking the document.
                xtw.WriteElementString("Uri", Uri);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                // Flush pushes the writer's buffered output into the MemoryStream. Without it, the
                // stream could still be empty or incomplete when it is read back.
                xtw.Flush();
                // Rewinds the stream, because after writing its position sits at the end and
                // ReadToEnd would return an empty string.
                memory.Seek(0, SeekOrigin.Begin);
                // Disposing the StreamReader also disposes the MemoryStream; the outer using then
                // disposes it a second time, which MemoryStream allows.
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            // POST with RequiredPermission true, so AddHeaders runs. The JSON reply is mapped into
            // the result by WebRawTicketResult.FromJson.
            return RequestService<user.WebRawTicketResult>("getwebappticket", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends the username and password as XML elements. When a branding id is supplied, it
        /// first records that id and a UTC timestamp on the instance, so they are set before
        /// RequestService calls AddHeaders.
        /// </summary>
        public user.LoginResult JsonLogin(string username, string password, string brandIdStr = null)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("JsonLogin", defaultns);

                xtw.WriteElementString("username", username);
                xtw.WriteElementString("password", password);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            // The id must be longer than five characters. A six-character id passes this check;
            // null, empty or a five-character id skips branding entirely and leaves any earlier
            // x_glad_brandingid and x_glad_date untouched.
            if (brandIdStr != null && brandIdStr.Length > 5)
            {
                // The date string is taken once and used both for the hash input and for
                // x_glad_date, so the two always match.
                string DateStr = GetDateStr();
                string brandStr = GetBrandingStr(username, password, DateStr, brandIdStr);
                // Only whether a hash could be computed matters here. GetBrandingStr returns null
                // when the username, password, date or id is empty, and then neither member is
                // set. This method does not store the hash value itself.
                if (!string.IsNullOrEmpty(brandStr))
                {
                    this.x_glad_brandingid = brandIdStr;
                    this.x_glad_date = DateStr;
                }
            }

            return RequestService<user.LoginResult>("jsonlogin", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        public user.QueryUserResult JsonQueryUserInformation(Guid UserGuid)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("JsonQueryUserInformation", defaultns);

                // Guid.ToString() with no format gives the 36-character hyphenated lowercase form,
                // in groups of 8-4-4-4-12 hex digits. Every Guid argument in this class is sent
                // this way.
                xtw.WriteElementString("UserGuid", UserGuid.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }
            return RequestService<user.QueryUserResult>("jsonqueryuser", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Looks up one user by email address. The address is written into the Email element as
        /// given, with XmlTextWriter escaping characters such as &amp; and &lt;.
        /// </summary>
        public user.SingleUserResult JsonQueryUserByEmail(string email)
        {
            string requestContent = string.Empty;
            user.SingleUserResult resEmpty = new user.SingleUserResult();
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("JsonQueryUserByEmail", defaultns);

                xtw.WriteElementString("Email", email);
                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }
            return RequestService<user.SingleUserResult>("jsonqueryuserbyemail", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Only the tenant id is sent; the reply is read as a plain Result with Success, Reason and
        /// Context.
        /// </summary>
        public user.Result DeleteTenant(Guid TenantId)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("DeleteTenant", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsondeletetenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends five team permission flags as "true" or "false" text. The call asks RequestService
        /// for a SingleUserResult, so the object returned is a SingleUserResult seen through its
        /// user.Result base, and a caller can cast it back.
        /// </summary>
        public user.Result SetTenantAdminRights(Guid TenantId, bool TeamAttachExternalStorage, bool TeamEditLDAPSetting, bool TeamViewGroupPolicy, bool TeamEditAdminInfo, bool TeamEditBranding)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("SetTenantAdminRights", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());

                // Each flag writes its element in both branches, so all five elements are present
                // in every request regardless of the values passed.
                if (TeamAttachExternalStorage)
                {
                    xtw.WriteElementString("TeamAttachExternalStorage", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamAttachExternalStorage", FALSE);
                }

                if (TeamEditLDAPSetting)
                {
                    xtw.WriteElementString("TeamEditLDAPSetting", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamEditLDAPSetting", FALSE);
                }
                if (TeamViewGroupPolicy)
                {
                    xtw.WriteElementString("TeamViewGroupPolicy", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamViewGroupPolicy", FALSE);
                }
                if (TeamEditAdminInfo)
                {
                    xtw.WriteElementString("TeamEditAdminInfo", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamEditAdminInfo", FALSE);
                }
                if (TeamEditBranding)
                {
                    xtw.WriteElementString("TeamEditBranding", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamEditBranding", FALSE);
                }

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }
            return RequestService<user.SingleUserResult>("jsonsetadminrights", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends the same five flags in the same order as SetTenantAdminRights, followed by
        /// ForceVersioned and AllowGuest. It uses a root element of its own and posts to
        /// jsonsetadminrightsex; the reply type is again SingleUserResult.
        /// </summary>
        public user.Result SetTenantAdminRightsEx(Guid TenantId, bool TeamAttachExternalStorage, bool TeamEditLDAPSetting, bool TeamViewGroupPolicy, bool TeamEditAdminInfo, bool TeamEditBranding, bool ForceVersioned, bool AllowGuest)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("SetTenantAdminRightsEx", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());

                if (TeamAttachExternalStorage)
                {
                    xtw.WriteElementString("TeamAttachExternalStorage", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamAttachExternalStorage", FALSE);
                }

                if (TeamEditLDAPSetting)
                {
                    xtw.WriteElementString("TeamEditLDAPSetting", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamEditLDAPSetting", FALSE);
                }
                if (TeamViewGroupPolicy)
                {
                    xtw.WriteElementString("TeamViewGroupPolicy", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamViewGroupPolicy", FALSE);
                }
                if (TeamEditAdminInfo)
                {
                    xtw.WriteElementString("TeamEditAdminInfo", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamEditAdminInfo", FALSE);
                }
                if (TeamEditBranding)
                {
                    xtw.WriteElementString("TeamEditBranding", TRUE);
                }
                else
                {
                    xtw.WriteElementString("TeamEditBranding", FALSE);
                }

                if (ForceVersioned)
                {
                    xtw.WriteElementString("ForceVersioned", TRUE);
                }
                else
                {
                    xtw.WriteElementString("ForceVersioned", FALSE);
                }

                if (AllowGuest)
                {
                    xtw.WriteElementString("AllowGuest", TRUE);
                }
                else
                {
                    xtw.WriteElementString("AllowGuest", FALSE);
                }

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }
            return RequestService<user.SingleUserResult>("jsonsetadminrightsex", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Reads the single-tenant reply into EnumTenantsResult, the same result type EnumTenants
        /// fills.
        /// </summary>
        public user.EnumTenantsResult GetTenant(Guid TenantId)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("GetTenant", defaultns);
                xtw.WriteElementString("TenantId", TenantId.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.EnumTenantsResult>("gettenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        public user.Result ChangeUserName(Guid UserId, string FirstName, string LastName)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("ChangeUserName", defaultns);

                xtw.WriteElementString("UserId", UserId.ToString());
                // ToString() on a string returns the same string but still dereferences it. A null
                // FirstName or LastName therefore throws NullReferenceException here, before any
                // request is sent, and the exception reaches the caller.
                xtw.WriteElementString("FirstName", FirstName.ToString());
                xtw.WriteElementString("LastName", LastName.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("changeusername", RequestType.POST, requestContent, true, ResponseType.JSON);
        }
        
        /// <summary>
        /// NewUserPlan is written as decimal text; for example, 3 is sent as "3". A negative value
        /// is sent with its minus sign, since nothing on this side checks the range.
        /// </summary>
        public user.Result SetTenantUserPlan(Guid TenantId, int NewUserPlan)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("SetTenantUserPlan", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("NewUserPlan", NewUserPlan.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("settenantuserplan", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// GBCount is an int here but a long in SetUserStoragePlanGB. Both are sent as decimal
        /// text, so the body format is the same and only the accepted range differs: at most
        /// 2147483647 here.
        /// </summary>
        public user.Result SetTenantStoragePlanGB(Guid TenantId, int GBCount)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("SetTenantStoragePlanGB", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("GBCount", GBCount.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("settenantstorageplangb", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Identifies the user by UserName rather than by a Guid. The new password is sent as
        /// element text in the request body.
        /// </summary>
        public user.Result ResetUserPassword(string UserName, string Password)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("ResetUserPassword", defaultns);
                xtw.WriteElementString("UserName", UserName);
                xtw.WriteElementString("Password", Password);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonresetsetpwd", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// ExpTime is passed through as a string, with no parsing or checking on this side.
        /// </summary>
        public user.Result SetTenantExpirationTime(Guid TenantId, string ExpTime)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("SetTenantExpirationTime", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("ExpTime", ExpTime);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("settenantexptime", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// StorageConfig is written as element text. Any markup or JSON inside it is escaped by
        /// XmlTextWriter rather than nested as XML elements.
        /// </summary>
        public user.Result SetTenantStorageConfig(Guid TenantId, string StorageConfig)
        {
            string requestContent = string.Empty;
            user.Result resEmpty = new user.Result();
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("SetTenantStorageConfig", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("StorageConfig", StorageConfig);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonsettenantstorage", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends the tenant id and the new admin address as two elements under
        /// UpdateTenantAdminEmail.
        /// </summary>
        public user.Result UpdateTenantAdminEmail(Guid TenantId, string AdminEmail)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());
                xtw.WriteStartDocument();
                xtw.WriteStartElement("UpdateTenantAdminEmail", defaultns);
                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("AdminEmail", AdminEmail);
                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("updateadminemail", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends all nine values in a fixed element order. The string arguments go through
        /// unchanged, and the ints UserPlan and StoragePlan are written as decimal text.
        /// </summary>
        public user.GuidResult CreateTenant(string OrgName, string FirstName, string LastName, string AdminEmail, string AdminPassword,
            int UserPlan, int StoragePlan, string ExpTime, string StorageConfigure)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("CreateTenant", defaultns);

                xtw.WriteElementString("OrgName", OrgName);
                xtw.WriteElementString("FirstName", FirstName);
                xtw.WriteElementString("LastName", LastName);
                xtw.WriteElementString("AdminEmail", AdminEmail);
                xtw.WriteElementString("AdminPassword", AdminPassword);
                xtw.WriteElementString("UserPlan", UserPlan.ToString());
                xtw.WriteElementString("StoragePlan", StoragePlan.ToString());
                xtw.WriteElementString("ExpTime", ExpTime);
                xtw.WriteElementString("StorageConfigure", StorageConfigure);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }
            return RequestService<user.GuidResult>("jsoncreatetenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Takes no arguments and sends no body: a GET on jsonenumtenants with the headers from
        /// AddHeaders.
        /// </summary>
        public user.EnumTenantsResult EnumTenants()
        {
            return RequestService<user.EnumTenantsResult>("jsonenumtenants", RequestType.GET, null, true, ResponseType.JSON);
        }

        public user.EnumUserResult EnumTenantUser(string guid)
        {
            // The tenant id is appended to the path after a slash, exactly as given. For example,
            // EnumTenantUser("abc") requests UserEndPoint + "jsonenumuser/abc".
            return RequestService<user.EnumUserResult>("jsonenumuser/" + guid, RequestType.GET, null, true, ResponseType.JSON);
        }

        public user.GuidResult ImportAdUserByUPN(string UserUPN, int StoragePlan, string StorageConfigure)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("ImportAdUserByUPN", defaultns);

                xtw.WriteElementString("UserUPN", UserUPN);
                xtw.WriteElementString("StoragePlan", StoragePlan.ToString());

                // StorageConfigure is optional: null or empty leaves the element out. Most methods
                // here write every element on every call.
                if (!String.IsNullOrEmpty(StorageConfigure))
                {
                    xtw.WriteElementString("StorageConfigure", StorageConfigure);
                }

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();

                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.GuidResult>("jsonimportuserbyupn", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Writes the same body as ImportAdUserByUPN, then appends ForceVersioned and EnableOffline
        /// after the optional StorageConfigure. It uses its own root element and operation name.
        /// </summary>
        public user.GuidResult ImportAdUserByUPNEx(string UserUPN, int StoragePlan, string StorageConfigure, bool ForceVersioned, bool EnableOffline)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("ImportAdUserByUPNEx", defaultns);

                xtw.WriteElementString("UserUPN", UserUPN);
                xtw.WriteElementString("StoragePlan", StoragePlan.ToString());

                if (!String.IsNullOrEmpty(StorageConfigure))
                {
                    xtw.WriteElementString("StorageConfigure", StorageConfigure);
                }

                // The conditional expression gives the same "true"/"false" text as the if/else
                // blocks used in other methods.
                xtw.WriteElementString("ForceVersioned", ForceVersioned ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("EnableOffline", EnableOffline ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();

                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.GuidResult>("jsonimportuserbyupnex", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends the user id and folder name under CreateVersionFolderForUser and gets back a plain
        /// Result.
        /// </summary>
        public user.Result CreateVersionFolderForUser(Guid UserId, string FolderName)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("CreateVersionFolderForUser", defaultns);

                xtw.WriteElementString("UserId", UserId.ToString());
                xtw.WriteElementString("FolderName", FolderName);


                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsoncreateversiondfolderforuser", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Element names are part of the request format. Renaming a C# parameter such as
        /// SendWelcomEmail is harmless, but changing the string passed to WriteElementString
        /// changes what the server receives.
        /// </summary>
        public user.GuidResult CreateGuestUser(Guid DomainId, string FirstName, string LastName, string Email, string Password, bool SendWelcomEmail)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("CreateGuestUser", defaultns);

                xtw.WriteElementString("DomainId", DomainId.ToString());
                xtw.WriteElementString("FirstName", FirstName);
                xtw.WriteElementString("LastName", LastName);
                xtw.WriteElementString("Email", Email);
                xtw.WriteElementString("Password", Password);
                xtw.WriteElementString("SendWelcomEmail", SendWelcomEmail ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.GuidResult>("jsoncreateguestuser", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// The long GBCount accepts values beyond int range, such as 3000000000, which
        /// SetTenantStoragePlanGB's int parameter could not hold.
        /// </summary>
        public user.Result SetUserStoragePlanGB(Guid UserId, long GBCount)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("SetUserStoragePlanGB", defaultns);
                xtw.WriteElementString("UserId", UserId.ToString());
                xtw.WriteElementString("GBCount", GBCount.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("setuserstorageplangb", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends StorageConfigure as escaped element text for one user, identified by UserId.
        /// </summary>
        public user.Result UpdateUserStorageConfig(Guid UserId, string StorageConfigure)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("UpdateUserStorageConfig", defaultns);

                xtw.WriteElementString("UserId", UserId.ToString());
                xtw.WriteElementString("StorageConfigure", StorageConfigure);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonupdateuserstorageconfig", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// PurgeStoage keeps that spelling in both the parameter and the element name.
        /// DeleteUserWithPurge builds the same body and posts to the same jsondeleteuser operation.
        /// </summary>
        public user.Result DeleteUser(Guid UserId, bool PurgeStoage)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("DeleteUser", defaultns);
                xtw.WriteElementString("UserId", UserId.ToString());
                if (PurgeStoage)
                {
                    xtw.WriteElementString("PurgeStoage", TRUE);
                }
                else
                {
                    xtw.WriteElementString("PurgeStoage", FALSE);
                }

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsondeleteuser", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends ten values in a fixed order. The four booleans go through TRUE and FALSE, and
        /// QuotaGB, a long, is written as decimal text. Compared with CreateGuestUser, it adds
        /// default directory, quota, versioning and offline options.
        /// </summary>
        public user.GuidResult CreateNativeUser(Guid DomainId, string FirstName, string LastName, string Email, string Password, bool CreateDefaultDir, long QuotaGB, bool ForceVersioned, bool EnableOffline, bool SendWelcomEmail)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("CreateNativeUser", defaultns);

                xtw.WriteElementString("DomainId", DomainId.ToString());
                xtw.WriteElementString("FirstName", FirstName);
                xtw.WriteElementString("LastName", LastName);
                xtw.WriteElementString("Email", Email);
                xtw.WriteElementString("Password", Password);
                xtw.WriteElementString("CreateDefaultDir", CreateDefaultDir ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("QuotaGB", QuotaGB.ToString());
                xtw.WriteElementString("ForceVersioned", ForceVersioned ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("EnableOffline", EnableOffline ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("SendWelcomEmail", SendWelcomEmail ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.GuidResult>("jsoncreateuser", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends only a password; the body carries no tenant or user id.
        /// </summary>
        public user.Result EnableDARE(string password)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("EnableDARE", defaultns);

                xtw.WriteElementString("Password", password);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonenabledare", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// The body is a declaration plus an empty DisableDARE root element. It is still posted, so
        /// RequestService writes a non-zero ContentLength.
        /// </summary>
        public user.Result DisableDARE()
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("DisableDARE", defaultns);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsondisabledare", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// EnableTenant and DisableTenant build identical bodies apart from the root element name,
        /// and post to jsonenabletenant and jsondisabletenant respectively.
        /// </summary>
        public user.Result EnableTenant(Guid TenantId)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("EnableTenant", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonenabletenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        public user.Result DisableTenant(Guid TenantId)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("DisableTenant", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsondisabletenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// The parameter UserID is written under the element name UserId, matching the other user
        /// operations.
        /// </summary>
        public user.Result SetUserAssignedZone(Guid UserID, string ZoneName)
        {
            string requestContent = string.Empty;
            user.Result resEmpty = new user.Result();
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("SetUserAssignedZone", defaultns);

                xtw.WriteElementString("UserId", UserID.ToString());
                xtw.WriteElementString("ZoneName", ZoneName);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonsetuserzone", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Posts the user id to jsonenableuser; this method sets no instance members.
        /// </summary>
        public user.Result EnableUser(Guid UserID)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("EnableUser", defaultns);

                xtw.WriteElementString("UserId", UserID.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonenableuser", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        public user.Result DisableUser(Guid UserID)
        {
            // Clears the share flag first, so a TRUE left by an earlier DisableUserEx(..., true)
            // does not carry into this request.
            this.x_glad_disable_shares = null;

            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("DisableUser", defaultns);

                xtw.WriteElementString("UserId", UserID.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsondisableuser", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// With DeleteShare false this behaves exactly like DisableUser. With true, it sets
        /// x_glad_disable_shares to TRUE and sends the same DisableUser body to the same
        /// jsondisableuser operation, so the flag is the only difference.
        /// </summary>
        public user.Result DisableUserEx(Guid UserID, bool DeleteShare)
        {
            if (DeleteShare == false)
            {
                this.x_glad_disable_shares = null;
                return this.DisableUser(UserID);
            }

            // Nothing in this class resets the flag afterwards. It stays TRUE for later calls on
            // the instance until DisableUser or DisableUserEx with false runs.
            this.x_glad_disable_shares = TRUE;

            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("DisableUser", defaultns);

                xtw.WriteElementString("UserId", UserID.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsondisableuser", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// DomainID is a string here, unlike the Guid ids elsewhere, so it is sent exactly as
        /// given. The reply is parsed as XML through EnumUserResult.FromXML rather than as JSON.
        /// </summary>
        public user.EnumUserResult EnumActiveUser(string DomainID)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("EnumActiveUser", defaultns);

                xtw.WriteElementString("DomainId", DomainID);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            // One of the three calls in this class that read an XML reply; malformed XML becomes
            // Success false with the XmlException message as Reason.
            return RequestService<user.EnumUserResult>("enumactiveuser", RequestType.POST, requestContent, true, ResponseType.XML);
        }

        public user.TallanorGroupResult GetTallanorGroupById(string GroupId)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("GetTallanorGroupById", defaultns);
                xtw.WriteElementString("GroupId", GroupId);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            // The group id is sent as a string and the reply is parsed as XML into
            // TallanorGroupResult.
            return RequestService<user.TallanorGroupResult>("getgroupbyid", RequestType.POST, requestContent, true, ResponseType.XML);
        }

        /// <summary>
        /// ProductType and ProductVersion are sent as given, and Is64Bit as "true" or "false".
        /// </summary>
        public user.UpdateCheckResult JsonUpdateCheck(string ProductType, string ProductVersion, bool Is64Bit)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("JsonUpdateCheck", defaultns);

                xtw.WriteElementString("ProductType", ProductType);
                xtw.WriteElementString("ProductVersion", ProductVersion);
                if (Is64Bit)
                {
                    xtw.WriteElementString("Is64Bit", WcfClientLibGCE2.TRUE);
                }
                else
                {
                    xtw.WriteElementString("Is64Bit", WcfClientLibGCE2.FALSE);
                }

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }
            return RequestService<user.UpdateCheckResult>("jsoncheckupdate", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        public user.NodePerformanceResult GetNodePerformance()
        {
            // GET with no body and an XML reply, handed to NodePerformanceResult.FromXML.
            return RequestService<user.NodePerformanceResult>("nodeperf", RequestType.GET, null, true, ResponseType.XML);
        }

        /// <summary>
        /// Both URLs are sent as element text, so characters such as &amp; in a query string are
        /// escaped as &amp;amp; in the body.
        /// </summary>
        public user.Result JsonRegisterWorkerNode(string NodeName, string ExternalUrl, string InternalUrl, bool AllowMMC)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("JsonRegisterWorkerNode", defaultns);

                xtw.WriteElementString("NodeName", NodeName);
                xtw.WriteElementString("ExternalUrl", ExternalUrl);
                xtw.WriteElementString("InternalUrl", InternalUrl);
                xtw.WriteElementString("AllowMMC", AllowMMC ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonregworkernode", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Lists a tenant's team folders; the JSON reply is mapped into ShareResult.
        /// </summary>
        public user.ShareResult GetTeamFolders(Guid TenantId)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("GetTeamFolders", defaultns);
                xtw.WriteElementString("TenantId", TenantId.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.ShareResult>("jsongetteamfolders", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Looks up ACLs by team folder id. GetTeamFolderAclsForTenant reaches the same kind of
        /// data by tenant id and folder name instead.
        /// </summary>
        public user.ACLResult GetTeamFolderAcls(Guid TeamFolderId)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("GetTeamFolderAcls", defaultns);
                xtw.WriteElementString("TeamFolderId", TeamFolderId.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.ACLResult>("jsongetteamfolderacls", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        public user.Result AddStorage(string Name, string Value)
        {
            string requestContent = string.Empty;

            // Value must be Base64 text. Invalid text throws FormatException and null throws
            // ArgumentNullException, both before any request and neither caught here. Each
            // 4-character Base64 block decodes to at most 3 bytes, which are then read as UTF-8.
            byte[] valuebytes = System.Convert.FromBase64String(Value);
            string jsonstring = System.Text.Encoding.UTF8.GetString(valuebytes);


            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("AddStorage", defaultns);
                xtw.WriteElementString("Name", Name);
                // The decoded text, not the Base64 form, goes into the Value element, where
                // XmlTextWriter escapes characters such as < and &.
                xtw.WriteElementString("Value", jsonstring);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }
            return RequestService<user.Result>("jsonaddstorage", RequestType.POST, requestContent, true, ResponseType.JSON);

        }

        /// <summary>
        /// Identifies the storage to remove by Name alone.
        /// </summary>
        public user.Result RemoveStorage(string Name)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("RemoveStorage", defaultns);
                xtw.WriteElementString("Name", Name);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonremovestorage", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends the file URI as element text; the reply is a plain Result.
        /// </summary>
        public user.Result EnableFilePublicLink(string FileUri)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("EnableFilePublicLink", defaultns);
                xtw.WriteElementString("FileUri", FileUri);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("enablefilepubliclink", RequestType.POST, requestContent, true, ResponseType.JSON);
        }


        public user.Result DeleteUserWithPurge(Guid UserId, bool PurgeStoage)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("DeleteUser", defaultns);

                xtw.WriteElementString("UserId", UserId.ToString());
                // Writes the same DeleteUser body as DeleteUser, using a conditional expression
                // where DeleteUser uses if/else.
                xtw.WriteElementString("PurgeStoage", PurgeStoage ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsondeleteuser", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends directory server settings, including a user and password, as element text.
        /// UseLDAPS and IsForest go through the lowercase constants.
        /// </summary>
        public user.Result ConfigADForTenant(Guid TenantId, string Server, string User, string Password, string FriendlyDomain, bool UseLDAPS, string ScopeOU, bool IsForest)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("ConfigADForTenant", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("Server", Server);
                xtw.WriteElementString("User", User);
                xtw.WriteElementString("Password", Password);
                xtw.WriteElementString("FriendlyDomain", FriendlyDomain);
                xtw.WriteElementString("UseLDAPS", UseLDAPS ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("ScopeOU", ScopeOU);
                xtw.WriteElementString("IsForest", IsForest ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonconfigadfortenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// The three booleans are always sent. The GuidResult reply is parsed from JSON like the
        /// other creation calls.
        /// </summary>
        public user.GuidResult CreateTeamFolderForTenant(Guid TenantId, string TeamFolderName, bool DisableShare, bool DisableCache, bool EnableCifs)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("CreateTeamFolderForTenant", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("TeamFolderName", TeamFolderName);
                xtw.WriteElementString("DisableShare", DisableShare ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("DisableCache", DisableCache ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("EnableCifs", EnableCifs ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);


                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.GuidResult>("jsoncreateteamfolderfortenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Identifies the folder by tenant id and name rather than by a folder id.
        /// </summary>
        public user.Result DeleteTeamFolderForTenant(Guid TenantId, string TeamFolderName)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("DeleteTeamFolderForTenant", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("TeamFolderName", TeamFolderName);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsondeleteteamfolderfortenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Owner, CanRead and CanWrite are independent flags, each always sent. A call with all
        /// three false still sends three "false" elements.
        /// </summary>
        public user.Result AddTeamFolderAclForTenant(Guid TenantId, string TeamFolderName, Guid UserGuid, bool Owner, bool CanRead, bool CanWrite)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("AddTeamFolderAclForTenant", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("TeamFolderName", TeamFolderName);
                xtw.WriteElementString("UserGuid", UserGuid.ToString());
                xtw.WriteElementString("Owner", Owner ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("CanRead", CanRead ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("CanWrite", CanWrite ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsonaddteamfolderaclfortenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Removes the ACL entry for one user, identified by UserGuid, on the named folder of the
        /// tenant.
        /// </summary>
        public user.Result DeleteTeamFolderAclForTenant(Guid TenantId, string TeamFolderName, Guid UserGuid)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("DeleteTeamFolderAclForTenant", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("TeamFolderName", TeamFolderName);
                xtw.WriteElementString("UserGuid", UserGuid.ToString());

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("jsondeleteteamfolderaclfortenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Same tenant-and-name addressing as the add and delete calls above; the reply is mapped
        /// into ACLResult.
        /// </summary>
        public user.ACLResult GetTeamFolderAclsForTenant(Guid TenantId, string TeamFolderName)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("GetTeamFolderAclsForTenant", defaultns);
                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("TeamFolderName", TeamFolderName);

                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.ACLResult>("jsongetteamfolderaclsfortenant", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends the full directory configuration in one request: twelve values in a fixed order,
        /// with the six booleans written through TRUE and FALSE.
        /// </summary>
        public user.Result SetActiveDirectorySettings(Guid TenantId, bool EnableActiveDirectory, string LdapServer, string UserName,
            string Password, string FriendlyDomainName, string OrganizationalnUnit, bool EnableLdaps, bool NestedGroup, bool ForestRoot, bool EnableHomeDrive, bool NoUserAutoCreation)
        {
            string requestContent = string.Empty;
            using (MemoryStream memory = new MemoryStream())
            {
            
                XmlTextWriter xtw = new XmlTextWriter(memory, new UTF8Encoding());

                xtw.WriteStartDocument();

                xtw.WriteStartElement("SetActiveDirectorySettings", defaultns);

                xtw.WriteElementString("TenantId", TenantId.ToString());
                xtw.WriteElementString("EnableActiveDirectory", EnableActiveDirectory ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("LdapServer", LdapServer);
                xtw.WriteElementString("UserName", UserName);
                xtw.WriteElementString("Password", Password);
                xtw.WriteElementString("FriendlyDomainName", FriendlyDomainName);

				// A null organizational unit is replaced with an empty string, so that element is
				// always written with string content. The other string arguments are passed as
				// given.
				if (OrganizationalnUnit == null)
					OrganizationalnUnit = "";
                xtw.WriteElementString("OrganizationalnUnit", OrganizationalnUnit);
                xtw.WriteElementString("EnableLdaps", EnableLdaps ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("NestedGroup", NestedGroup ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("ForestRoot", ForestRoot ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("EnableHomeDrive", EnableHomeDrive ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                xtw.WriteElementString("NoUserAutoCreation", NoUserAutoCreation ? WcfClientLibGCE2.TRUE : WcfClientLibGCE2.FALSE);
                
                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();
                memory.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(memory))
                {
                    requestContent = sr.ReadToEnd();
                }
            }

            return RequestService<user.Result>("setadsettings", RequestType.POST, requestContent, true, ResponseType.JSON);
        }

        // Helper to copy a JSON result into user.Result.
        public void GetResult(user.Result r, Dictionary<string, object> JsonObj)
        {
            // Each of the three keys is copied only if it is present and its value has the cast
            // type. A missing key, or a value of another type such as the string "true" for
            // Success, leaves that field as it was, because the cast exception is swallowed.
            // JsonObj itself must not be null, since ContainsKey is called on it directly.
            string key = "Success";
            if (JsonObj.ContainsKey(key) == true)
            {
                try
                {
                    // (bool) unboxes, so it succeeds only when the parser stored a boxed bool. A
                    // numeric 1 would throw, be ignored, and leave Success unchanged.
                    r.Success = (bool)JsonObj[key];
                }
                catch (Exception)
                {
                }
            }

            key = "Reason";
            if (JsonObj.ContainsKey(key) == true)
            {
                try
                {
                    // If the parser stored null for this key, the cast to String succeeds and
                    // Reason becomes null.
                    r.Reason = (String)JsonObj[key];
                }
                catch (Exception)
                {
                }
            }

            key = "Context";
            if (JsonObj.ContainsKey(key) == true)
            {
                try
                {
                    r.Context = (String)JsonObj[key];
                }
                catch (Exception)
                {
                }
            }

        }

        /// <summary>
        /// Static and independent of any instance. It writes a block that starts on a new line and
        /// ends with a dashed line, stamped with local time and then local date in the current
        /// culture's long formats. The caller owns w and must flush or close it.
        /// </summary>
        public static void Log(string logMessage, TextWriter w)
        {
            w.Write("\r\nLog Entry : ");
            w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
            w.WriteLine("  :");
            w.WriteLine("  :{0}", logMessage);
            w.WriteLine("-------------------------------");

        }

        private void LogString(string s)
        {
        }

        private string GetDateStr()
        {
            DateTime now = DateTime.Now;
            // ToUniversalTime is needed because the "u" format does not convert; it only prints
            // the pattern yyyy-MM-dd HH:mm:ssZ and appends Z whatever the Kind of the value.
            return now.ToUniversalTime().ToString("u");
        }

        private string GetBrandingStr(string username, string password, string dateStr, string brandingStr)
        {
            // Any empty input returns null, which JsonLogin treats as no branding.
            if (string.IsNullOrEmpty(username))
                return null;
            if (string.IsNullOrEmpty(password))
                return null;
            if (string.IsNullOrEmpty(dateStr))
                return null;
            if (string.IsNullOrEmpty(brandingStr))
                return null;

            // The four fields are joined with newline separators in a fixed order. Changing the
            // order, the separator or the date format gives a different hash for the same inputs.
            string tmp1 = username + "\n" + password + "\n" + dateStr + "\n" + brandingStr;

            byte[] tmp1Buf = System.Text.Encoding.UTF8.GetBytes(tmp1);

            using (MD5 md5 = MD5.Create())
            {
                // MD5 yields 16 bytes. Base64 encodes them as 24 characters ending in "==", since
                // 16 bytes are five full 3-byte groups plus one leftover byte.
                byte[] hash = md5.ComputeHash(tmp1Buf);
                string base64 = Convert.ToBase64String(hash);
                return base64;
            }
        }

        /// <summary>
        /// Shared transport for every public method. It builds an HttpWebRequest for UserEndPoint +
        /// methodName, adds headers when asked, and writes the body for POST and PUT. It then
        /// parses the reply into a new T according to responseType. A WebException while writing,
        /// or any exception while reading and parsing, comes back as Success false with the
        /// exception message; other exception types while writing reach the caller.
        /// </summary>
        private T RequestService<T>(string methodName, RequestType reqType, string requestContent = null, bool RequiredPermission = true, ResponseType responseType = ResponseType.JSON) where T : user.Result, new()
        {
            // A fresh T is created up front, so every return path, including the early write
            // failure, hands back a non-null object of the requested type.
            T returnObj = new T();
            // Plain concatenation: methodName is appended directly, so "jsondir" becomes its own
            // path segment only if UserEndPoint ends with a slash.
            string URl = this.UserEndPoint + methodName;

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(URl);
            // The XML content type is set for every verb, GET and DELETE included, even though
            // only POST and PUT carry a body.
            request.ContentType = "application/xml; charset=utf-8";
            request.Method = reqType.ToString();

            // Every caller in this class passes true, so AddHeaders runs for all of them.
            if (RequiredPermission)
            {
                AddHeaders(request);
            }
            // GET and DELETE skip this block entirely, so no ContentLength is set and nothing is
            // written for them.
            if (reqType == RequestType.POST || reqType == RequestType.PUT)
            {
                if (requestContent != null)
                {
                    // The body is encoded as UTF-8 and ContentLength comes from the byte count,
                    // not the character count. Each 'é' in the body counts as 2 bytes.
                    byte[] bs = Encoding.UTF8.GetBytes(requestContent);

                    Stream s = null;
                    try
                    {
                        // ContentLength is set before GetRequestStream opens the stream that the
                        // bytes are written to.
                        request.ContentLength = bs.Length;
                        s = request.GetRequestStream();
                        
                        s.Write(bs, 0, bs.Length);
                        s.Flush();
                    }
                    catch (System.Net.WebException ex)
                    {
                        // A WebException here, such as a failed connection, ends the call before
                        // any response is requested.
                        returnObj.Success = false;
                        returnObj.Reason = ex.Message;
                        return returnObj;
                    }
                    finally
                    {
                        // The request stream is closed in finally, on both the success and the
                        // error path, before GetResponse is reached.
                        if (s != null)
                        {
                            s.Close();
                        }
                    }


                }
                else
                {
                    // A POST or PUT without content sends an explicit zero length.
                    request.ContentLength = 0;
                }
            }
            try
            {
                // GetResponse throws WebException for error status codes such as 404 or 500. Those
                // land in the catch below, with the exception message as Reason rather than the
                // server's body.
                HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();
                // The whole body is read as one string whatever the responseType, so the name
                // JsonString also holds XML and TEXT replies.
                string JsonString = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();

                if (responseType == ResponseType.JSON)
                {
                    JsonParser p = new JsonParser(JsonString, false);
                    // The cast assumes the top-level JSON value is an object. An array or scalar
                    // reply throws InvalidCastException, which the catch below turns into a
                    // failure.
                    Dictionary<string, object> JsonObj = (Dictionary<string, object>)p.Decode();

                    // When the parser yields null, Success and Reason are set here, but FromJson
                    // still runs with null afterwards. What it does with null decides the final
                    // fields, and any exception it throws is caught below.
                    if (JsonObj == null)
                    {
                        returnObj.Success = false;
                        returnObj.Reason = JSONISNULLERROR;
                    }

                    returnObj.FromJson(JsonObj);
                }
                else
                    if (responseType == ResponseType.XML)
                    {
                        // XML replies are loaded into a DOM and passed whole to the result type's
                        // FromXML. Malformed XML throws XmlException and becomes a failure.
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(JsonString);
                        returnObj.FromXML(xmlDoc);
                    }
                    else
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(JsonString);
                        // Success is forced to true for TEXT replies whatever the content.
                        // FirstChild is the document's first node, which is the root element only
                        // when no declaration or comment comes before it.
                        returnObj.Success = true;
                        returnObj.Context = xmlDoc.FirstChild.InnerText;
                    }
            }
            catch (Exception e)
            {
                // Every exception from sending, reading and parsing ends here and overrides any
                // Success value set above. Fields that FromJson or FromXML had already filled keep
                // their values.
                returnObj.Success = false;
                returnObj.Reason = e.Message;
            }
            return returnObj;
        }


    }
}
