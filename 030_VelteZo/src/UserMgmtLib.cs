using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;

using System.Web;

using System.Xml;
using System.Configuration;

namespace VelteZo
{
    /// <summary>
    /// Wraps the service operations over the endpoint fields and the HttpPost, HttpGet and
    /// HttpAsyncPost helpers inherited from WcfClientLibBase. Apart from WcfEndPoint, which the
    /// constructor sets, the only inherited state written here is the two token fields, and only
    /// User_UserLogin writes them.
    /// </summary>
    public class UserMgmtLib : WcfClientLibBase
    {
        // Interpreted as Boolean.
        // Protected because of subclasses.
        protected const string TRUE = "true";
        protected const string FALSE = "false";

        /// <summary>
        /// Picks the service root once per instance. An explicit argument wins; without one, the
        /// current load balancer node's m_UserManagementRoot is used, and if that is null a local
        /// default. Only null triggers the lookup, so passing an empty string stores an empty
        /// endpoint.
        /// </summary>
        public UserMgmtLib(string _WcfEndPoint = null)
        {
            if (_WcfEndPoint == null)
            {

                // The load balancer is queried at construction time, so creating an instance
                // without an argument needs GetCurrentNode to return a node. The node's value is
                // taken as is, and only null is replaced.
                string UserManagementRoot = user.LoadBalancer.GetCurrentNode().m_UserManagementRoot;
                if (UserManagementRoot == null)
                {
                    // Fallback when the node has no root configured. The return keeps the
                    // assignment below from replacing it.
                    WcfEndPoint = "http://localhost:8080/rest/";
                    return;
                }
                WcfEndPoint = UserManagementRoot;
                return;
            }
            
            // An explicit endpoint is stored unchanged, without checking its form or its trailing
            // slash.
            WcfEndPoint = _WcfEndPoint;
        }        

        #region Test

        /// <summary>
        /// Loads the home storage descriptor from a single metadata entry. The entry's name comes
        /// from user.Common.HomeStorageServiceString and its tag is "service_storage". The first
        /// entry's value is parsed as XML into a VelteZoDescriptor. Returns null when the request
        /// fails or finds nothing; entries after the first are ignored.
        /// </summary>
        public user.VelteZoDescriptor User_GetHomeStorage(string DomainUser)
        {
            // DomainUser may be null. In that case User_GetMeta leaves the DomainUser element out
            // of the request.
            user.MetaResult resultMeta = User_GetMeta(DomainUser, user.Common.HomeStorageServiceString, "service_storage");
            if (!resultMeta.Success)
                return null;

            if (resultMeta.MetaList.Count == 0)
                return null;

            string val = resultMeta.MetaList[0].Value;
            user.VelteZoDescriptor store = new user.VelteZoDescriptor();
            // The stored value is XML text that fromXml loads into the new descriptor. This method
            // adds no error handling around the parse.
            store.fromXml(val);

            return store;
        }

        #endregion

        #region User

        /// <summary>
        /// Posts a DeleteUser request. Email is left out when null, while Delete is always written
        /// as the literal "true" or "false". The build, post and check sequence below is the
        /// pattern most methods in this class repeat.
        /// </summary>
        public user.Result User_DeleteUser(string Email, bool Delete)
        {
            // connect to a user management service
            string url = UserEndPoint + "deleteuser";

            // The request body is built in memory: XmlTextWriter writes UTF-8 into the stream, and
            // the text is then read back as a string for HttpPost. The parameterless UTF8Encoding
            // emits no byte order mark, so the string starts directly with the XML declaration.
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                // WriteStartDocument emits the XML declaration. WriteEndDocument later closes any
                // element still open.
                writer.WriteStartDocument();
                writer.WriteStartElement("DeleteUser", "http://tempuri.org/");

                if (Email != null)
                {
                    writer.WriteElementString("Email", Email);
                }

                if (Delete == true)
                {
                    writer.WriteElementString("Delete", TRUE);
                }
                else
                {
                    writer.WriteElementString("Delete", FALSE);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                // Flush pushes the writer's buffered output into the stream before it is read;
                // without it the body can come out truncated.
                writer.Flush();
                // Writing leaves the stream position at the end, so without this rewind ReadToEnd
                // would return an empty string.
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    // HttpPost receives the URL, the XML text, the type to build from the reply,
                    // and a result name formed from the root element plus "Result". Its return
                    // value is checked by type before it is used.
                    object result = HttpPost(url, body, iresult.GetType(), "DeleteUserResult");

                    // The writer is closed only after the body was copied into a string, so
                    // closing it here does not affect the request already sent.
                    writer.Close();

                    user.Result loginResult = result as user.Result;
                    // A reply that is not a user.Result is reported through the locally created
                    // iresult: Success is set to false and Reason to the reply when it is a
                    // string, or null for any other type.
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }
        }

        /// <summary>
        /// Sends a GET to sysenumshare. With Guid.Empty the query string is left off entirely.
        /// Otherwise the Guid goes in, in its default hyphenated form wrapped in braces as
        /// uid={...}, and the braces are not URL-encoded.
        /// </summary>
        public user.ShareForSysResult SysEnumShareForUser(Guid UserGuid)
        {
            string url = UserEndPoint + "sysenumshare";
            if (UserGuid != Guid.Empty)
                url = url + "?uid={" + UserGuid.ToString() + "}";

            user.ShareForSysResult iresult = new user.ShareForSysResult();
            object result = HttpGet(url, iresult.GetType(), "SysEnumShareForUserResult");

            // Same fallback as the POST methods: a reply of another type becomes a failed
            // ShareForSysResult whose Reason is the reply when the reply is a string.
            user.ShareForSysResult realresult = result as user.ShareForSysResult;
            if (realresult == null)
            {
                iresult.Success = false;
                iresult.Reason = result as string;
                return iresult;
            }

            return result as user.ShareForSysResult;
        }

        /// <summary>
        /// Builds the enumuser query. noroot is always present ("true" by default), so a non-empty
        /// Pattern is URL-encoded and joined with '&amp;'. For example, NoRoot false with Pattern
        /// "a b" gives enumuser?noroot=false&amp;p=a+b, because UrlEncode turns spaces into '+'.
        /// </summary>
        public user.EnumUserResult User_EnumUser(bool NoRoot = true, string Pattern = null)
        {
            // connect to a user management service
            string url = UserEndPoint + "enumuser";

            if (NoRoot == true)
            {
                url += "?noroot=true";
            }
            else
            {
                url += "?noroot=false";
            }

            if (!String.IsNullOrEmpty(Pattern))
            {
                url = url + "&p=" + HttpUtility.UrlEncode(Pattern);
            }            

            user.EnumUserResult iresult = new user.EnumUserResult();
            // The GET carries everything in the URL. The reply is expected as an EnumUserResult
            // named EnumUserResult.
            object result = HttpGet(url, iresult.GetType(), "EnumUserResult");
            user.EnumUserResult realresult = result as user.EnumUserResult;
            if (realresult == null)
            {
                iresult.Success = false;
                iresult.Reason = result as string;
                return iresult;
            }
            return realresult;
        }

        /// <summary>
        /// Unlike User_EnumUser, a null or empty Pattern short-circuits: no request is sent, and
        /// the caller gets a newly constructed EnumUserResult with that type's default field
        /// values. A non-empty pattern is the only query parameter, so it starts with '?'.
        /// </summary>
        public user.EnumUserResult User_SysEnumUser(string Pattern)
        {
            // connect to a user management service
            string url = UserEndPoint + "sysenumuser";

            user.EnumUserResult emptyresult = new user.EnumUserResult();

            if (!String.IsNullOrEmpty(Pattern))
            {
                url = url + "?p=" + HttpUtility.UrlEncode(Pattern);
            }
            else
                return emptyresult;


            // iresult only supplies the expected reply type. Failures are reported on emptyresult
            // instead.
            user.EnumUserResult iresult = new user.EnumUserResult();
            object result = HttpGet(url, iresult.GetType(), "SysEnumUserResult");
            user.EnumUserResult realresult = result as user.EnumUserResult;
            if (realresult == null)
            {
                emptyresult.Success = false;
                emptyresult.Reason = result as string;
                return emptyresult;
            }
            return realresult;
        }

        /// <summary>
        /// Posts GetAccountInfo with an optional DomainUser. User_UserLogin and UpgradeToPremium
        /// call it with null, which sends the root element with no children. The caller gets the
        /// service's MetaResult, or a failed one carrying a string reply as Reason.
        /// </summary>
        public user.MetaResult User_GetAccountInfo(string DomainUser)
        {
            // connect to a user management service
            string url = UserEndPoint + "getacctinfo";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("GetAccountInfo", "http://tempuri.org/");

                if (DomainUser != null)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.MetaResult iresult = new user.MetaResult();
                    // The reply's MetaList is what callers scan, entry by entry, for names such as
                    // ProductType, AccountProdType or UserPlan.
                    object result = HttpPost(url, body, iresult.GetType(), "GetAccountInfoResult");

                    
                    user.MetaResult loginResult = result as user.MetaResult;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    // In this method the writer is closed only on the success path. On the failure
                    // return, the enclosing using blocks dispose it.
                    writer.Close();
                    return result as user.MetaResult;                   

                }
            }
        }

        /// <summary>
        /// Reads one acct_info value by name with no DomainUser element in the request. Returns the
        /// first entry's value, or null when the request failed or no entry came back.
        /// </summary>
        public string User_GetAcctInfoMeta(string Name)
        {
            user.MetaResult result = User_GetMeta(null, Name, "acct_info");
            if (result == null || result.Success == false)
                return null;

            if (result.MetaList.Count == 0)
                return null;

            return result.MetaList[0].Value;
        }

        /// <summary>
        /// Same lookup as the one-argument overload, scoped to DomainUser. User_UserLogin passes
        /// the user's DomainId as text to read AccountProdType.
        /// </summary>
        public string User_GetAcctInfoMeta(string DomainUser, string Name)
        {
            user.MetaResult result = User_GetMeta(DomainUser, Name, "acct_info");
            if (result == null || result.Success == false)
                return null;

            if (result.MetaList.Count == 0)
                return null;

            return result.MetaList[0].Value;
        }

        /// <summary>
        /// General metadata query used by the helpers above and by the login code. Each of
        /// DomainUser, Name and Tag is written only when non-null, so a null argument leaves its
        /// element out rather than sending an empty one. The caller decides how many entries of
        /// MetaList to use.
        /// </summary>
        public user.MetaResult User_GetMeta(string DomainUser, string Name, string Tag)
        {
            // connect to a user management service
            string url = UserEndPoint + "getmeta";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("GetMeta", "http://tempuri.org/");

                if (DomainUser != null)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }
                if (Name != null)
                {
                    writer.WriteElementString("Name", Name);
                }
                if (Tag != null)
                {
                    writer.WriteElementString("Tag", Tag);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.MetaResult iresult = new user.MetaResult();
                    // The reply must be a MetaResult. Every caller in this class reads MetaList[0]
                    // first when it looks for a single value.
                    object result = HttpPost(url, body, iresult.GetType(), "GetMetaResult");

                    user.MetaResult loginResult = result as user.MetaResult;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    writer.Close();
                    return result as user.MetaResult;
                }
            }
        }

        /// <summary>
        /// Stores one metadata entry. Null arguments are omitted, but an empty string is still sent
        /// as an empty element, unlike User_DeleteMeta.
        /// </summary>
        public user.Result User_PutMeta(string DomainUser, string name, string value, string tag)
        {
            // change account information
            // connect to a user management service
            string url = UserEndPoint + "putmeta";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("PutMeta", "http://tempuri.org/");

                if (DomainUser != null)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }
                if (name != null)
                {
                    writer.WriteElementString("Name", name);
                }
                if (value != null)
                {
                    writer.WriteElementString("Value", value);
                }
                if (tag != null)
                {
                    writer.WriteElementString("Tag", tag);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    // The reply is a plain Result. Only its Success and Reason tell the caller
                    // whether the value was stored.
                    object result = HttpPost(url, body, iresult.GetType(), "PutMetaResult");
                    writer.Close();

                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }
        }

        /// <summary>
        /// Removes metadata matching the supplied fields. Each field is written only when it is
        /// neither null nor empty. The body order is DomainUser, Name, Value, Tag, which differs
        /// from the parameter order Name, Tag, Value.
        /// </summary>
        public user.Result User_DeleteMeta(string DomainUser, string Name, string Tag, string Value)
        {
            // change account information
            // connect to a user management service
            string url = UserEndPoint + "deletemeta";            

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("DeleteMeta", "http://tempuri.org/");

                // IsNullOrEmpty here, rather than a null check, means an empty string is never
                // sent for any of the four fields.
                if (String.IsNullOrEmpty(DomainUser) == false)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }
                if (String.IsNullOrEmpty(Name) == false)
                {                                
                    writer.WriteElementString("Name", Name);
                }
                if (String.IsNullOrEmpty(Value) == false)
                {                    
                    writer.WriteElementString("Value", Value);
                }
                if (String.IsNullOrEmpty(Tag) == false)
                {
                    writer.WriteElementString("Tag", Tag);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "DeleteMetaResult");
                    writer.Close();

                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }
        }

        /// <summary>
        /// Creates a user with the same fields as User_CreateUser plus Desc. String fields are
        /// omitted when null, while IsAdmin and CreateHomeDir are always written. AcctInfo becomes
        /// a single base64 element through AddAcctInfo, placed before Desc in the body.
        /// </summary>
        public user.Result User_CreateUserEx(string FirstName, string LastName,
            string Email, 
            string Password, 
            bool IsAdmin, 
            bool CreateHomeDir,
            List<user.NamedValue> AcctInfo,            
            string Desc)
        {
            // connect to user management
            string url = UserEndPoint + "createuserex";
            
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("CreateUserEx", "http://tempuri.org/");                

                if (FirstName != null)
                {
                    writer.WriteElementString("FirstName", FirstName);
                }
                if (LastName != null)
                {
                    writer.WriteElementString("LastName", LastName);
                }
                if (Email != null)
                {
                    writer.WriteElementString("Email", Email);
                }
                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                // Booleans are spelled with the TRUE/FALSE constants. bool.ToString() alone would
                // give "True"/"False".
                if (IsAdmin == true)
                {
                    writer.WriteElementString("IsAdmin", TRUE);
                }
                else
                {
                    writer.WriteElementString("IsAdmin", FALSE);
                }

                if (CreateHomeDir == true)
                {
                    writer.WriteElementString("CreateHomeDir", TRUE);
                }
                else
                {
                    writer.WriteElementString("CreateHomeDir", FALSE);
                }

                // AddAcctInfo writes nothing for a null or empty list, so the AcctInfo element is
                // simply absent in that case.
                AddAcctInfo(AcctInfo, writer);
                                                                 
                if (Desc != null)
                {
                    writer.WriteElementString("Desc", Desc);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();
                    user.Result iresult = new user.Result();
                    // Posted to createuserex, with CreateUserExResult as the reply name.
                    object result = HttpPost(url, body, iresult.GetType(), "CreateUserExResult");
                    writer.Close();

                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }

            }
        }

        /// <summary>
        /// Same request as User_CreateUserEx without Desc, posted to createuser with root
        /// CreateUser and result name CreateUserResult.
        /// </summary>
        public user.Result User_CreateUser(string FirstName, string LastName, string Email,
            string Password, 
            bool IsAdmin, 
            bool CreateHomeDir,
            List<user.NamedValue> AcctInfo
            )
        {            
            // connect to a user management service
            string url = UserEndPoint + "createuser";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("CreateUser", "http://tempuri.org/");

                if (FirstName != null)
                {
                    writer.WriteElementString("FirstName", FirstName);
                }
                if (LastName != null)
                {
                    writer.WriteElementString("LastName", LastName);
                }
                if (Email != null)
                {
                    writer.WriteElementString("Email", Email);
                }
                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                if (IsAdmin == true)
                {
                    writer.WriteElementString("IsAdmin", TRUE);
                }
                else
                {
                    writer.WriteElementString("IsAdmin", FALSE);
                }

                if (CreateHomeDir == true)
                {
                    writer.WriteElementString("CreateHomeDir", TRUE);
                }
                else
                {
                    writer.WriteElementString("CreateHomeDir", FALSE);
                }

                // Account info goes last here, after the two boolean flags.
                AddAcctInfo(AcctInfo, writer);                

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();
                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "CreateUserResult");
                    writer.Close();

                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }

            }
        }

        /// <summary>
        /// Sends only the encoded AcctInfo list. With a null or empty list, the body is an empty
        /// SetAccountInfo element. UpgradeToPremium uses this method to write its new plan values.
        /// </summary>
        public user.Result User_SetAccountInfo(List<user.NamedValue> AcctInfo)
        {
            // change account information
            // connect to a user management service
            string url = UserEndPoint + "setacctinfo";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("SetAccountInfo", "http://tempuri.org/");

                AddAcctInfo(AcctInfo, writer);
                                                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "SetAccountInfoResult");
                    writer.Close();

                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }
        }

        /// <summary>
        /// Registers a user with an organization. The URL segment is registeruser, while the root
        /// element and the result name use RegisterAdminUser. String fields are omitted when null,
        /// and Organization sits between Password and AcctInfo in the body.
        /// </summary>
        public user.Result User_RegisterAdminUser(string FirstName, string LastName, string Email,
            string Password, string Organization,
            List<user.NamedValue> AcctInfo)
        {
            // connect to a user management service
            string url = UserEndPoint + "registeruser";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("RegisterAdminUser", "http://tempuri.org/");

                if (FirstName != null)
                {
                    writer.WriteElementString("FirstName", FirstName);
                }
                if (LastName != null)
                {
                    writer.WriteElementString("LastName", LastName);
                }
                if (Email != null)
                {
                    writer.WriteElementString("Email", Email);
                }
                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                if (Organization != null)
                {
                    writer.WriteElementString("Organization", Organization);
                }

                AddAcctInfo(AcctInfo, writer);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "RegisterAdminUserResult");
                    writer.Close();

                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }
        }

        /// <summary>
        /// Packs the list into one block of alternating lines, name then value, encodes it as UTF-8
        /// and writes it base64 as the AcctInfo element. For entries Plan=12 and Region=eu, the
        /// text is the four lines "Plan", "12", "Region", "eu", each ending in Environment.NewLine.
        /// </summary>
        static void AddAcctInfo(List<user.NamedValue> AcctInfo, XmlTextWriter writer)
        {
            if (AcctInfo != null && AcctInfo.Count > 0)
            {
                StringBuilder builder = new StringBuilder();

                foreach (user.NamedValue nv in AcctInfo)
                {
                    // The text is a flat sequence of lines, so a name or value that contains a
                    // line break adds extra lines to it. A null Value yields an empty line,
                    // because appending null adds nothing but the terminator.
                    builder.AppendLine(nv.Name);
                    builder.AppendLine(nv.Value);
                }

                // UTF-8 keeps non-ASCII names and values intact before the base64 step.
                byte[] b= System.Text.Encoding.UTF8.GetBytes(builder.ToString());
                // Base64 Encoded So There is no Need for CData
                writer.WriteElementString("AcctInfo", Convert.ToBase64String(b));
            }
        }

        /// <summary>
        /// Posts an empty WebLogout element. It does not clear the token fields that User_UserLogin
        /// set.
        /// </summary>
        public user.Result User_UserLogout ()
        {
            string url = UserEndPoint + "weblogout";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("WebLogout", "http://tempuri.org/");

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "WebLogoutResult");
                    writer.Close();
                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }      
        }

        #endregion

        #region Storage

        /// <summary>
        /// Removes a named storage entry. Name is omitted when null.
        /// </summary>
        public user.Result User_RemoveStorage(string Name)
        {            
            string url = UserEndPoint + "removestorage";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("RemoveStorage", "http://tempuri.org/");

                if (Name != null)
                {
                    writer.WriteElementString("Name", Name);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "RemoveStorageResult");
                    writer.Close();
                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }
        }

        /// <summary>
        /// Unlike the other storage calls, the target is derived from the current ASP.NET request
        /// rather than UserEndPoint. Everything before the first "/portal" is kept and
        /// "/namespace/n.svc/xmladdstorage" is appended. So a request for host/portal/page.aspx
        /// posts to host/namespace/n.svc/xmladdstorage.
        /// </summary>
        public user.Result User_AddStorageNameSpace(string Name, string Value)
        {
            // HttpContext.Current is null outside a request, so this line throws when the method
            // is called from code not serving an ASP.NET request.
            string absUrl = HttpContext.Current.Request.Url.AbsoluteUri;
            // IndexOf returns -1 when the URI has no "/portal", and the Substring call below then
            // throws ArgumentOutOfRangeException.
            int x = absUrl.IndexOf("/portal");
            string url = absUrl.Substring(0, x) + "/namespace/n.svc" + "/xmladdstorage";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                // The root is XMLAddStorage, and the reply name XMLAddStorageResult matches it.
                writer.WriteStartElement("XMLAddStorage", "http://tempuri.org/");

                if (Name != null)
                {
                    writer.WriteElementString("Name", Name);
                }
                if (Value != null)
                {
                    writer.WriteElementString("Value", Value);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "XMLAddStorageResult");
                    writer.Close();
                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }
        }

        /// <summary>
        /// Same Name/Value body as User_AddStorageNameSpace, but with root AddStorage and posted to
        /// UserEndPoint.
        /// </summary>
        public user.Result User_AddStorage(string Name, string Value)
        {
            string url = UserEndPoint + "addstorage";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("AddStorage", "http://tempuri.org/");

                if (Name != null)
                {
                    writer.WriteElementString("Name", Name);
                }
                if (Value != null)
                {
                    writer.WriteElementString("Value", Value);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "AddStorageResult");
                    writer.Close();
                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }
        }

        /// <summary>
        /// Both numbers are always sent as decimal strings from long.ToString(). No range check is
        /// made here, so negative values go through unchanged.
        /// </summary>
        public user.Result User_UpdateQuotaUsed_Namespace(long Quota, long Used)
        {
            string url = UserEndPoint + "updatequotaused";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("UpdateQuotaUsed", "http://tempuri.org/");

                writer.WriteElementString("Quota", Quota.ToString());
                writer.WriteElementString("Used", Used.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "UpdateQuotaUsedResult");
                    writer.Close();
                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    return loginResult;
                }
            }
        }

        #endregion

        #region Peer to Agent Operations

        /// <summary>
        /// GET carrying the ticket and email as query values. Each is URL-encoded, so characters
        /// such as '@' or '&amp;' become %40 or %26 and cannot split the query.
        /// </summary>
        public user.LoginResult User_PeerGetToken(string Ticket, string UserEmail)
        {
            string url = UserEndPoint + "peertoken?t=" + HttpUtility.UrlEncode(Ticket) + "&e=" + HttpUtility.UrlEncode(UserEmail);
            user.LoginResult loginResult = new user.LoginResult();
            object result = HttpGet(url, loginResult.GetType(), "PeerGetTokenResult");
            user.LoginResult realresult = result as user.LoginResult;
            if (realresult == null)
            {
                loginResult.Success = false;
                loginResult.Reason = result as string;
                return loginResult;
            }

            return result as user.LoginResult;
        }

        /// <summary>
        /// Unlike most methods here, the reply is returned as it comes. If HttpPost does not
        /// produce a LoginResult, the caller gets null and no Reason. UserId is written even when
        /// null.
        /// </summary>
        public user.LoginResult User_GetUserById(string userid)
        {
            string url = UserEndPoint + "getuserbyid";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("GetUserById", "http://tempuri.org/");

                writer.WriteElementString("UserId", userid);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.LoginResult iresult = new user.LoginResult();
                    object result = HttpPost(url, body, iresult.GetType(), "GetUserByIdResult");
                    writer.Close();

                    user.LoginResult loginResult = result as user.LoginResult;
                    
                    return loginResult;
                }
            }
        }

        #endregion

        #region Login/Logout - for website - backup

        /// <summary>
        /// Posts the credentials and, on success, enriches the returned user. It stores the cookie
        /// as x_glad_token, reads account metadata to set ProductType and Edition, and maps Edition
        /// to the HasStorage, SnapshotBackup and MountCloudStorage flags. A final check against an
        /// app setting and a group policy entry can turn mounting off.
        /// </summary>
        public user.LoginResult User_UserLogin(string username, string password)
        {
            string url = UserEndPoint + "weblogin";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("WebLogin", "http://tempuri.org/");

                // username and password are omitted when null, so the service receives a WebLogin
                // element with fewer children.
                if (username != null)
                {
                    writer.WriteElementString("username", username);
                }
                if (password != null)
                {
                    writer.WriteElementString("password", password);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.LoginResult iresult = new user.LoginResult ();
                    object result = HttpPost(url, body, iresult.GetType(), "WebLoginResult");
                    writer.Close();

                    // A failed cast leaves loginResult null. That skips the enrichment, and the
                    // null case is handled after it.
                    user.LoginResult loginResult = result as user.LoginResult;
                    // The block below runs only for a successful login. A LoginResult with Success
                    // false goes straight to the mount check with the flags the service sent.
                    if (loginResult != null && loginResult.Success == true)
                    {
                        // Keeps the session cookie in the inherited x_glad_token before any
                        // follow-up request in this method is made.
                        x_glad_token = loginResult.Cookie;

                        // Baseline profile before account metadata is read. If the metadata
                        // request fails, the caller receives exactly these values.
                        loginResult.User.ProductType = "GCLOUD";
                        loginResult.User.HasStorage = false;
                        loginResult.User.SnapshotBackup = false;
                        loginResult.User.MountCloudStorage = false;

                        // Now we should read the Account Information
                        user.MetaResult resultMeta = User_GetAccountInfo(null);
                        // A failed metadata read still returns the login as successful. Only
                        // Reason is replaced with the metadata error when one exists, and the
                        // early return also skips the mount policy check at the end.
                        if (resultMeta == null || resultMeta.Success == false)
                        {
                            if (resultMeta != null)
                                loginResult.Reason = resultMeta.Reason;
                            return loginResult;
                        }

                        // Edition defaults to "team" and is replaced by an AccountProdType entry
                        // when one is present. Names are matched ignoring case, and a later
                        // duplicate entry overwrites an earlier one.
                        loginResult.User.Edition = "team";

                        foreach (user.NamedValue nv in resultMeta.MetaList)
                        {
                            if( string.Compare(nv.Name,"ProductType",true) == 0)
                            {
                                loginResult.User.ProductType = nv.Value;
                                continue;
                            }

                            // HasStorage and SnapshotBackup move together here. The edition block
                            // after the loop sets both again in every branch, so their final
                            // values are decided by Edition.
                            if (string.Compare(nv.Name, "HasStorage", true) == 0)
                            {
                                if( string.Compare(nv.Value,TRUE,true) == 0)
                                {
                                    loginResult.User.HasStorage = true;
                                    loginResult.User.SnapshotBackup = true;
                                }
                                else
                                {
                                    loginResult.User.HasStorage = false;
                                    loginResult.User.SnapshotBackup = false;
                                }

                                continue;
                            }
                            // AutoUpgrade equal to "true" only clears EnforceQuotaOnClient; any
                            // other value leaves it as the service returned it. With no continue,
                            // the entry is also tested against AccountProdType, which a different
                            // name cannot match.
                            if (string.Compare(nv.Name, "AutoUpgrade", true) == 0)
                            {
                                if (string.Compare(nv.Value, TRUE, true) == 0)
                                {
                                    loginResult.User.EnforceQuotaOnClient = false;
                                }
                            }
                            if (string.Compare(nv.Name, "AccountProdType", true) == 0)
                            {
                                loginResult.User.Edition = nv.Value;                               
                            }
                        }

                        // For non-admin users, the edition is read again from the acct_info
                        // entries of the user's domain. A non-empty value there overrides the one
                        // found in the loop. The system token for "user_registeradmin" is stored
                        // in x_glad_sys_token before that request.
                        if (loginResult.User.IsAdmin == false)
                        {
                            string val = user.AccessTicket.GetSystemToken("user_registeradmin");
                            x_glad_sys_token = val;
                            // DomainId is turned into text and passed as DomainUser to
                            // User_GetMeta with tag acct_info. An empty or missing value keeps the
                            // edition chosen above.
                            string edition = User_GetAcctInfoMeta(loginResult.User.DomainId.ToString(), "AccountProdType");
                            if (string.IsNullOrEmpty(edition) == false)
                                loginResult.User.Edition = edition;
                        }

                        // Maps Edition to the three storage flags. Empty gives no mount, with
                        // storage and snapshot on. "prem" or "team", in any case, turn all three
                        // on. Any other value, such as "free", turns mounting on and storage and
                        // snapshot off.
                        if (string.IsNullOrEmpty(loginResult.User.Edition))
                        {
                            loginResult.User.MountCloudStorage = false;
                            loginResult.User.HasStorage = true;
                            loginResult.User.SnapshotBackup = true;
                        }
                        else
                        {
                            if (string.Compare(loginResult.User.Edition, "prem", true) == 0)
                            {
                                loginResult.User.MountCloudStorage = true;
                                loginResult.User.HasStorage = true;
                                loginResult.User.SnapshotBackup = true;
                            }
                            else if (string.Compare(loginResult.User.Edition, "team", true) == 0)
                            {
                                loginResult.User.MountCloudStorage = true;
                                loginResult.User.HasStorage = true;
                                loginResult.User.SnapshotBackup = true;
                            }
                            else
                            {
                                loginResult.User.HasStorage = false;
                                loginResult.User.SnapshotBackup = false;
                                loginResult.User.MountCloudStorage = true;
                            }
                        }
                    }

                    // This point is reached both for failed logins and for replies that are not a
                    // LoginResult; only the second kind is converted here.
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    // Final gate on MountCloudStorage, entered only when a user object is present
                    // and mounting is currently on. It never turns mounting on for a user who had
                    // it off.
                    if (loginResult != null && (loginResult.User != null && loginResult.User.MountCloudStorage == true))
                    {
                        // The system token is fetched again here because this block also runs for
                        // admins, who skip the earlier non-admin branch.
                        string val = user.AccessTicket.GetSystemToken("user_registeradmin");
                        x_glad_sys_token = val;
                        // Read from the application's appSettings each time the gate runs. A
                        // missing key gives null and leaves the decision to the policy lookup.
                        string noattach = ConfigurationManager.AppSettings["Brand_NoAttachStorage"];
                        if (string.IsNullOrEmpty(noattach) == false && string.Compare(noattach, TRUE, true) == 0)
                        {
                            loginResult.User.MountCloudStorage = false;
                        }
                        else
                        {
                            // Looks up the AllowAttach@4 entry under tag group_policy for the
                            // user's domain.
                            user.MetaResult resultMeta = User_GetMeta(loginResult.User.DomainId.ToString(),
                                                                      "AllowAttach@4",
                                                                      "group_policy");
                            // A failed request or an empty list turns mounting off. Otherwise only
                            // the first entry counts: "TRUE" or "true" keep it on, and "false",
                            // "yes" or any other text turn it off.
                            if (resultMeta == null || resultMeta.Success == false || resultMeta.MetaList.Count == 0)
                            {
                                loginResult.User.MountCloudStorage = false;
                            }
                            else
                            {
                                if (string.Compare(resultMeta.MetaList[0].Value, TRUE, true) != 0)
                                    loginResult.User.MountCloudStorage = false;
                                else loginResult.User.MountCloudStorage = true;
                            }

                        }
                    }

                    return loginResult;
                }
            }
        }


        #endregion

        #region Peer ACL

        /// <summary>
        /// Lists the ACL of a peer share by path. PathLocation is always written, even when null.
        /// The reply is a PeerACLResult, with the same string-as-Reason fallback.
        /// </summary>
        public user.PeerACLResult User_PeerEnumShareACL(string PathLocation)
        {
            user.PeerACLResult loginResult = new user.PeerACLResult();

            // connect to a user management service
            string url = UserEndPoint + "peerenumshareacl";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerEnumShareACL", "http://tempuri.org/");

                writer.WriteElementString("PathLocation", PathLocation);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    // The result object created at the top doubles as the expected type and as the
                    // failure result.
                    object result = HttpPost(url, body, loginResult.GetType(), "PeerEnumShareACLResult");
                    writer.Close();

                   user.PeerACLResult shareResult = result as user.PeerACLResult;
                    if (shareResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                   return result as user.PeerACLResult;
                }
            }
        }

        #endregion

        #region Peer Share Received

        /// <summary>
        /// Lists shares received by a user. UserEmail is omitted when null.
        /// </summary>
        public user.PeerReceivedResult User_PeerEnumShareReceived(string UserEmail)
        {
            user.PeerReceivedResult loginResult = new user.PeerReceivedResult();

            // connect to a user management service
            string url = UserEndPoint + "peerenumsharereceived";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerEnumShareReceived", "http://tempuri.org/");

                if (UserEmail != null)
                {
                    writer.WriteElementString("UserEmail", UserEmail);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "PeerEnumShareReceivedResult");
                    writer.Close();

                    user.PeerReceivedResult received = result as user.PeerReceivedResult;
                    if (received == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.PeerReceivedResult;
                }
            }
        }

        #endregion

        #region Share ACL

        /// <summary>
        /// Enumerates share ACL entries for a Guid. Uid is sent in Guid's default hyphenated form,
        /// and ByShare and ByUser are always both written as "true"/"false". The method itself does
        /// not require either flag to be set.
        /// </summary>
        public user.ACLResult User_EnumShareACL(Guid Uid, bool ByShare, bool ByUser)
        {
            user.ACLResult loginResult = new user.ACLResult();

            string url = UserEndPoint + "enumshareacl";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("EnumShareACL", "http://tempuri.org/");
                                
                writer.WriteElementString("Uid", Uid.ToString());

                if (ByShare == true)
                {
                    writer.WriteElementString("ByShare", TRUE);
                }
                else
                {
                    writer.WriteElementString("ByShare", FALSE);
                }

                if (ByUser == true)
                {
                    writer.WriteElementString("ByUser", TRUE);
                }
                else
                {
                    writer.WriteElementString("ByUser", FALSE);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "EnumShareACLResult");
                    writer.Close();

                    user.ACLResult removeResult = result as user.ACLResult;
                    if (removeResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.ACLResult;
                }
            }
        }

        /// <summary>
        /// Removes one user's entry from a peer share's ACL. Both ShareUid, as a Guid string, and
        /// UserEmail are always written.
        /// </summary>
        public user.Result User_PeerRemoveShareACL(Guid ShareUid, string UserEmail)
        {
            user.Result loginResult = new user.Result();

            string url = UserEndPoint + "peerremoveshareacl";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerRemoveShareACL", "http://tempuri.org/");

                writer.WriteElementString("ShareUid", ShareUid.ToString());
                writer.WriteElementString("UserEmail", UserEmail);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "PeerRemoveShareACLResult");
                    writer.Close();
                    user.Result removeResult = result as user.Result;
                    if (removeResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }

        /// <summary>
        /// Removes an ACL entry identified by two Guids, both always written in default format.
        /// </summary>
        public user.Result User_RemoveShareACL(Guid UserGuid, Guid ShareGuid)
        {
            user.Result loginResult = new user.Result();

            string url = UserEndPoint + "removeshareacl";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("RemoveShareACL", "http://tempuri.org/");

                writer.WriteElementString("UserGuid", UserGuid.ToString());
                writer.WriteElementString("ShareGuid", ShareGuid.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "RemoveShareACLResult");
                    writer.Close();
                    user.Result removeResult = result as user.Result;
                    if (removeResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }

        #endregion

        #region Share
        
        /// <summary>
        /// Removes a share by Guid. The body holds only ShareGuid.
        /// </summary>
        public user.Result User_RemoveShare(Guid ShareGuid)
        {
            user.Result loginResult = new user.Result();

            // connect to a user management service
            string url = UserEndPoint + "removeshare";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("RemoveShare", "http://tempuri.org/");

                writer.WriteElementString("ShareGuid", ShareGuid.ToString());
                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "RemoveShareResult");
                    writer.Close();
                    user.Result removeResult = result as user.Result;
                    if (removeResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }

        /// <summary>
        /// Publishes a path as a peer share and returns a GuidResult. Booleans are written via
        /// ToString().ToLower(), which gives the same "true"/"false" as the TRUE/FALSE constants.
        /// Memo and Password are optional. Minutes defaults to 120 and is sent even when WillExpire
        /// is false.
        /// </summary>
        public user.GuidResult User_PeerAddShare(string Name,
            string PathLocation,
            bool IsDir,
            string Memo,
            string Password,
            bool WillExpire,
            long Minutes = 120,
            long FileSize = 0)
        {            
            user.GuidResult loginResult = new user.GuidResult();

            // connect to a user management service
            string url = UserEndPoint + "peeraddshare";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerAddShare", "http://tempuri.org/");

                writer.WriteElementString("Name", Name);
                writer.WriteElementString("PathLocation", PathLocation);
                writer.WriteElementString("IsDir", IsDir.ToString().ToLower());

                if (Memo != null)
                {
                    writer.WriteElementString("Memo", Memo);
                }

                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                writer.WriteElementString("WillExpire", WillExpire.ToString().ToLower());
                writer.WriteElementString("Minutes", Minutes.ToString());


                // Directories always report size 0: IsDir true with FileSize 4096 still sends
                // FileSize 0.
                if (IsDir == true)
                    FileSize = 0;

                writer.WriteElementString("FileSize", FileSize.ToString());
                

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "PeerAddShareResult");
                    writer.Close();

                    user.GuidResult addResult = result as user.GuidResult;
                    if (addResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.GuidResult;
                }
            }
        }

        /// <summary>
        /// Removes a peer share by path. PathLocation is always written.
        /// </summary>
        public user.Result User_PeerRemoveShare(string PathLocation)
        {
            user.Result loginResult = new user.Result();

            string url = UserEndPoint + "peerremoveshare";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerRemoveShare", "http://tempuri.org/");               

                writer.WriteElementString("PathLocation", PathLocation);
                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "PeerRemoveShareResult");
                    writer.Close();
                    user.Result removeResult = result as user.Result;
                    if (removeResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }

        /// <summary>
        /// Creates a share for a directory. Minutes defaults to 60 here, against 120 in
        /// User_PeerAddShare, and is written whether or not WillExpire is set.
        /// </summary>
        public user.Result User_AddShare(string Name,
           string DirLocation,
           bool WillExpire,
            long Minutes = 60
           )
        {
            user.Result loginResult = new user.Result();
            string url = UserEndPoint + "addshare";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("AddShare", "http://tempuri.org/");

                writer.WriteElementString("Name", Name);
                writer.WriteElementString("DirLocation", DirLocation);

                if (WillExpire)
                {
                    writer.WriteElementString("WillExpire", TRUE);
                }
                else
                {
                    writer.WriteElementString("WillExpire", FALSE);
                }

                writer.WriteElementString("Minutes", Minutes.ToString());
                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "AddShareResult");
                    writer.Close();

                    user.Result addResult = result as user.Result;
                    if (addResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }

        /// <summary>
        /// Grants a user, by email, access to a peer share. The three permission flags are always
        /// written in lowercase. Password is optional, and ExpireMinutes defaults to 120.
        /// </summary>
        public user.Result User_PeerAddShareACL(string UserEmail,
          Guid ShareGuid,
          bool CanRead,
          bool CanWrite,
          bool CanDelete,
          string Password,          
          long ExpireMinutes = 120)
        {
            user.Result loginResult = new user.Result();
            string url = UserEndPoint + "peeraddshareacl";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerAddShareACL", "http://tempuri.org/");

                writer.WriteElementString("UserEmail", UserEmail);
                
                writer.WriteElementString("ShareGuid", ShareGuid.ToString());
               
                writer.WriteElementString("CanRead", CanRead.ToString().ToLower());
                writer.WriteElementString("CanWrite", CanWrite.ToString().ToLower());
                writer.WriteElementString("CanDelete", CanDelete.ToString().ToLower());

                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                writer.WriteElementString("ExpireMinutes", ExpireMinutes.ToString());
                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "PeerAddShareACLResult");
                    writer.Close();

                    user.Result addResult = result as user.Result;
                    if (addResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }

        /// <summary>
        /// Adds an ACL entry by user and share Guid. AllowDeny, CanRead and CanWrite are always
        /// written through the TRUE/FALSE constants.
        /// </summary>
        public user.Result User_AddShareACL(Guid UserGuid,
         Guid ShareGuid,
         bool AllowDeny,
         bool CanRead,
         bool CanWrite)
        {
            user.Result loginResult = new user.Result();
            string url = UserEndPoint + "addshareacl";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("AddShareACL", "http://tempuri.org/");

                writer.WriteElementString("UserGuid", UserGuid.ToString());
                writer.WriteElementString("ShareGuid", ShareGuid.ToString());

                if (AllowDeny)
                {
                    writer.WriteElementString("AllowDeny", TRUE);
                }
                else
                {
                    writer.WriteElementString("AllowDeny", FALSE);
                }

                if (CanRead)
                {
                    writer.WriteElementString("CanRead", TRUE);
                }
                else
                {
                    writer.WriteElementString("CanRead", FALSE);
                }
                if (CanWrite)
                {
                    writer.WriteElementString("CanWrite", TRUE);
                }
                else
                {
                    writer.WriteElementString("CanWrite", FALSE);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "AddShareACLResult");
                    writer.Close();

                    user.Result addResult = result as user.Result;
                    if (addResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }

        /// <summary>
        /// GET to enumpeershare with no parameters; the reply name is PeerEnumPublishedShareResult.
        /// </summary>
        public user.PeerShareResult User_PeerEnumPublishedShare()
        {
            user.PeerShareResult loginResult = new user.PeerShareResult();

            // connect to a user management service
            string url = UserEndPoint + "enumpeershare";
           
            object result = HttpGet(url, loginResult.GetType(), "PeerEnumPublishedShareResult");

                    user.PeerShareResult shareResult = result as user.PeerShareResult;
                    if (shareResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.PeerShareResult;            
        }

        //-- Admin
        public user.ShareResult User_EnumPublishedShare()
        {
            // Same parameterless GET pattern against enumshare, typed as ShareResult.
            user.ShareResult loginResult = new user.ShareResult();

            // connect to a user management service
            string url = UserEndPoint + "enumshare";

            object result = HttpGet(url, loginResult.GetType(),"EnumPublishedShareResult");     

                    user.ShareResult shareResult = result as user.ShareResult;
                    if (shareResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.ShareResult;            
        }

        #endregion

        #region Admin / Not Used

        /// <summary>
        /// Sets a storage quota. DomainUser is omitted when null or empty, while Quota is always
        /// written as a decimal string.
        /// </summary>
        public user.Result User_SetStorageQuota(string DomainUser, long Quota)
        {
            user.Result loginResult = new user.Result();

            // connect to a user management service
            string url = UserEndPoint + "setquota";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("SetStorageQuota", "http://tempuri.org/");

                if (String.IsNullOrEmpty(DomainUser) == false)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                writer.WriteElementString("Quota", Quota.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "SetStorageQuotaResult");
                    writer.Close();

                    user.Result resetResult = result as user.Result;
                    if (resetResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }

        /// <summary>
        /// Both Username and NewPassword are always written, even when null.
        /// </summary>
        public user.Result User_UserResetPassword(string Username, string NewPassword)
        {
            user.Result loginResult = new user.Result();

            // connect to a user management service
            string url = UserEndPoint + "resetpassword";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("UserResetPassword", "http://tempuri.org/");

                writer.WriteElementString("Username", Username);
                writer.WriteElementString("NewPassword", NewPassword);
                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "UserResetPasswordResult");
                    writer.Close();

                    user.Result resetResult = result as user.Result;
                    if (resetResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }
        #endregion

        #region From Web UI

        /// <summary>
        /// Requests a password-change token for a username. The body holds only Username.
        /// </summary>
        public user.Result UserGetChangePasswordToken (string Username)
        {
            user.Result loginResult = new user.Result();

            // connect to a user management service
            string url = UserEndPoint + "getchangepasswordtoken";
            
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("UserGetChangePasswordToken", "http://tempuri.org/");
                writer.WriteElementString("Username", Username);
                                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "UserGetChangePasswordTokenResult");
                    writer.Close();

                    user.Result changePWResult = result as user.Result;
                    if (changePWResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                }
            }
        }

        /// <summary>
        /// No user is named in the body; only the old and new password are sent.
        /// </summary>
        public user.Result UserChangePassword (string OldPassword, string NewPassword)
        {
            user.Result loginResult = new user.Result();

            // change account information
            // connect to a user management service
            string url = UserEndPoint + "changepassword";
            
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("UserChangePassword", "http://tempuri.org/");

                writer.WriteElementString("OldPassword", OldPassword);
                writer.WriteElementString("NewPassword", NewPassword);
                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "UserChangePasswordResult");
                    writer.Close();

                    user.Result changePWResult = result as user.Result;
                    if (changePWResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;
                    
                }
            }
        }

        /// <summary>
        /// Changes a user's email. UserId is a Guid here, written in default format.
        /// </summary>
        public user.Result UserChangeEmail(Guid UserId, string Email)
        {
            user.Result loginResult = new user.Result();

            // change account information
            // connect to a user management service
            string url = UserEndPoint + "changeemail";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("UserChangeEmail", "http://tempuri.org/");

                writer.WriteElementString("UserId", UserId.ToString());
                writer.WriteElementString("Email", Email);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "UserChangeEmailResult");
                    writer.Close();

                    user.Result changePWResult = result as user.Result;
                    if (changePWResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.Result;

                }
            }
        }

        #endregion

        #region Account Management

         /// <summary>
         /// Changes first and last name. UserId is taken as a string here, unlike the Guid in
         /// UserChangeEmail, and all three elements are always written.
         /// </summary>
         public user.Result UserChangeName(string UserId, string FirstName, string LastName)
         {
             user.Result loginResult = new user.Result();

             // change account information
             // connect to a user management service
             string url = UserEndPoint + "changename";

             using (MemoryStream ms = new MemoryStream())
             using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
             {
                 writer.WriteStartDocument();
                 writer.WriteStartElement("UserChangeName", "http://tempuri.org/");

                 writer.WriteElementString("UserId", UserId);
                 writer.WriteElementString("FirstName", FirstName);
                 writer.WriteElementString("LastName", LastName);

                 writer.WriteEndElement();
                 writer.WriteEndDocument();

                 writer.Flush();
                 ms.Seek(0, SeekOrigin.Begin);

                 using (StreamReader reader = new StreamReader(ms))
                 {
                     string body = reader.ReadToEnd();

                     object result = HttpPost(url, body, loginResult.GetType(), "UserChangeNameResult");
                     writer.Close();

                     user.Result changePWResult = result as user.Result;
                     if (changePWResult == null)
                     {
                         loginResult.Success = false;
                         loginResult.Reason = result as string;
                         return loginResult;
                     }

                     return result as user.Result;

                 }
             }
         }

         /// <summary>
         /// Queries a user by Guid and returns a QueryUserResult, with the usual failed-result
         /// fallback.
         /// </summary>
         public user.QueryUserResult User_QueryUserInformation (Guid UserGuid)
         {
             user.QueryUserResult loginResult = new user.QueryUserResult();

             // connect to a user management service
             string url = UserEndPoint + "queryuser";

             using (MemoryStream ms = new MemoryStream())
             using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
             {
                 writer.WriteStartDocument();
                 writer.WriteStartElement("QueryUserInformation", "http://tempuri.org/");

                 writer.WriteElementString("UserGuid", UserGuid.ToString());

                 writer.WriteEndElement();
                 writer.WriteEndDocument();

                 writer.Flush();
                 ms.Seek(0, SeekOrigin.Begin);

                 using (StreamReader reader = new StreamReader(ms))
                 {
                     string body = reader.ReadToEnd();

                     object result = HttpPost(url, body, loginResult.GetType(), "QueryUserInformationResult");
                     writer.Close();

                     user.QueryUserResult queryUserResult = result as user.QueryUserResult;
                     if (queryUserResult == null)
                     {
                         loginResult.Success = false;
                         loginResult.Reason = result as string;
                         return loginResult;
                     }

                     return result as user.QueryUserResult;

                 }
             }
         }
        #endregion

        #region Quota

        /// <summary>
        /// Reads a storage quota. DomainUser is omitted when null or empty.
        /// </summary>
        public user.QuotaResult User_GetStorageQuota(string DomainUser)
        {
            user.QuotaResult loginResult = new user.QuotaResult();

            // connect to a user management service
            string url = UserEndPoint + "getquota";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("GetStorageQuota", "http://tempuri.org/");

                if (String.IsNullOrEmpty(DomainUser) == false)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "GetStorageQuotaResult");
                    writer.Close();

                    user.QuotaResult getResult = result as user.QuotaResult;
                    if (getResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.QuotaResult;
                }
            }
        }

        /// <summary>
        /// Fire-and-forget change notification through HttpAsyncPost. The method returns nothing,
        /// so the caller gets no outcome from it.
        /// </summary>
        public void User_ReportDirChange(string path)
        {
            user.Result loginResult = new user.Result();

            // connect to a user management service
            string url = UserEndPoint + "reportdirchange";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("ReportDirChange", "http://tempuri.org/");

                writer.WriteElementString("path", path);
                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    HttpAsyncPost(url, body);
                    
                    writer.Close();
                }
            }
        }
        
        /// <summary>
        /// Reports a change at path with its old and new size and returns the resulting
        /// QuotaResult. AddOrDelete is written through TRUE/FALSE, and the sizes as decimal
        /// strings.
        /// </summary>
        public user.QuotaResult User_ReportChange(bool AddOrDelete, string path, long OldSize, long NewSize)
        {
            user.QuotaResult loginResult = new user.QuotaResult();

            // connect to a user management service
            string url = UserEndPoint + "reportchange";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("ReportChange", "http://tempuri.org/");

                if (AddOrDelete == true)
                {
                    writer.WriteElementString("AddOrDelete", TRUE);
                }
                else
                {
                    writer.WriteElementString("AddOrDelete", FALSE);
                }

                writer.WriteElementString("path", path);
                writer.WriteElementString("OldSize", OldSize.ToString());
                writer.WriteElementString("NewSize", NewSize.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    object result = HttpPost(url, body, loginResult.GetType(), "ReportChangeResult");
                    writer.Close();

                    user.QuotaResult getResult = result as user.QuotaResult;
                    if (getResult == null)
                    {
                        loginResult.Success = false;
                        loginResult.Reason = result as string;
                        return loginResult;
                    }

                    return result as user.QuotaResult;
                }
            }
        }

        #endregion

        #region PayPal

        /// <summary>
        /// Moves the account to the Business edition on a yearly recurring charge. It reads
        /// UserPlan, PaypalProfileId and Gcd_AcademicPrice from account info, prices the plan with
        /// user.Common.GetPaymentInfo and updates the existing recurring profile to start one year
        /// from now. On success it writes six account info entries. It returns true only on that
        /// path; missing data, a non-empty reply from the profile update or any exception gives
        /// false.
        /// </summary>
        public bool UpgradeToPremium ()
        {
            // -1 marks UserPlan as not found; it is checked after the loop.
            int PlanMonth = -1;
            double DownPayment = 0.0;
            double RecurringPayment;

            string PaypalProfileId = "";
            string Edition = "";
            string Either = "";
            
            bool Curr_HalfPrice = false;

            try
            {
                // Account info is read without naming a user, the same way User_UserLogin does.
                user.MetaResult MetaResult = User_GetAccountInfo(null);
                if (MetaResult == null || MetaResult.Success == false)
                    return false;

                foreach (user.NamedValue nv in MetaResult.MetaList)
                {
                    if (string.Compare(nv.Name, "UserPlan", true) == 0)
                    {
                        // int.Parse throws on a non-numeric value, and the catch below turns that
                        // into a false return.
                        PlanMonth = int.Parse(nv.Value);                        
                    }
                    else if (string.Compare(nv.Name, "PaypalProfileId", true) == 0)
                    {
                        PaypalProfileId = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "AccountProdType", true) == 0)
                    {
                        Edition = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "AccountProdSubType", true) == 0)
                    {
                        Either  = nv.Value;
                    }                    
                    else if (string.Compare(nv.Name, "Gcd_AcademicPrice", true) == 0)
                    {
                        // Only the text "true", in any case, sets the half-price flag passed to
                        // GetPaymentInfo.
                        if (string.Compare(nv.Value, TRUE, true) == 0)
                            Curr_HalfPrice = true;
                    }
                }

                // Both the plan and the profile id are required; without either nothing is changed
                // and false is returned.
                if (PlanMonth == -1 || string.IsNullOrEmpty(PaypalProfileId) == true)
                    return false;

                // The price is computed for ProductEdition.Business from the plan value and the
                // half-price flag; the remaining arguments are fixed at false and 0.0.
                user.PaymentInfo Payment = user.Common.GetPaymentInfo(user.ProductEdition.Business, Curr_HalfPrice, PlanMonth, false, false, false, 0.0);

                // No down payment is charged; only RecurringAmount from the computed payment info
                // is used.
                DownPayment = 0;
                RecurringPayment = Payment.RecurringAmount;

                DateTime Today = DateTime.Now;

                // First year is free of charge
                Today = Today.AddYears(1);
                string StartDate;

                // StartDate is built as month, day and four-digit year with no separators. Month
                // and day are zero-padded to two digits, so month 3 and day 7 produce "0307"
                // followed by the year.
                if (Today.Month < 10)
                    StartDate = "0";
                else StartDate = "";
                StartDate = StartDate + Today.Month;

                if (Today.Day < 10)
                {
                    StartDate += "0";
                }
                StartDate = StartDate + Today.Day;
                StartDate = StartDate + Today.Year;

                // A null or empty reply from UpdateRecurringProfile is treated as success. Any
                // other text leads to the false return at the end.
                string PayPalResult = user.GladPayProfileMgr.UpdateRecurringProfile(PaypalProfileId,
                                                                                    DownPayment, RecurringPayment,
                                                                                    StartDate,
                                                                                    "YEAR", null);

                if (string.IsNullOrEmpty(PayPalResult) == true)
                {
                    List<user.NamedValue> newUserMetaList = new List<user.NamedValue>();

                    
                    user.NamedValue newNamedValueMeta = new user.NamedValue();
                    newNamedValueMeta.Name = "UserPlan";
                    // The plan value is written back unchanged, alongside the new pricing entries.
                    newNamedValueMeta.Value = Convert.ToString(PlanMonth);
                    newUserMetaList.Add(newNamedValueMeta);
                    
                    newNamedValueMeta = new user.NamedValue();
                    newNamedValueMeta.Name = "RecurringAmount";
                    newNamedValueMeta.Value = Convert.ToString(RecurringPayment);
                    newUserMetaList.Add(newNamedValueMeta);

                    newNamedValueMeta = new user.NamedValue();
                    newNamedValueMeta.Name = "AccountProdType";
                    // ToString("f") writes the enum member name rather than its number;
                    // AccountProdSubType below uses the same form.
                    newNamedValueMeta.Value = ((user.ProductEdition)user.ProductEdition.Business).ToString("f"); ;
                    newUserMetaList.Add(newNamedValueMeta);

                    newNamedValueMeta = new user.NamedValue();
                    newNamedValueMeta.Name = "AccountProdSubType";
                    newNamedValueMeta.Value = ((user.ProductEdition)user.ProductEdition.Either).ToString("f"); ;
                    newUserMetaList.Add(newNamedValueMeta);
                                        
                    newNamedValueMeta = new user.NamedValue();
                    newNamedValueMeta.Name = "StoragePlan";
                    // StoragePlan is ten times the plan value; for example, UserPlan 12 stores
                    // "120".
                    newNamedValueMeta.Value = Convert.ToString(PlanMonth * 10);
                    newUserMetaList.Add(newNamedValueMeta);
                    
                    newNamedValueMeta = new user.NamedValue();
                    newNamedValueMeta.Name = "RecurringPeriod";
                    newNamedValueMeta.Value = "YEAR";
                    newUserMetaList.Add(newNamedValueMeta);
                
                    // The outcome of this write is not checked; true is returned once the payment
                    // profile has been updated.
                    User_SetAccountInfo(newUserMetaList);

                    return true;
                }
            }
            catch (Exception)
            {
                // Any exception, including a parse failure or an error from the payment or account
                // calls, yields false.
                return false;
            }
            return false;
        }

        #endregion

        #region Check - ADS

        /// <summary>
        /// Posts to a fixed local namespace service URL instead of UserEndPoint. InstanceId is
        /// optional, and Filter is always written.
        /// </summary>
        public user.MetaResult User_EnumADSUsers(string InstanceId, string Filter)
        {
            string url = "http://localhost/namespace/n.svc/enumadsuser";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("EnumADSUser", "http://tempuri.org/");

                if (InstanceId != null)
                {
                    writer.WriteElementString("InstanceId", InstanceId);
                }
                
                writer.WriteElementString("Filter", Filter);
                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.MetaResult iresult = new user.MetaResult();
                    object result = HttpPost(url, body, iresult.GetType(), "EnumADSUserResult");

                    user.MetaResult loginResult = result as user.MetaResult;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    writer.Close();
                    return result as user.MetaResult;

                }
            }
        }
        
        /// <summary>
        /// Posts credentials to the fixed local namespace service. InstanceId, UserId and Pwd are
        /// always written.
        /// </summary>
        public user.Result User_AuthADSUsers(string InstanceId, string UserId, string Pwd)
        {
            string url = "http://localhost/namespace/n.svc/authadsuser";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("AuthADSUser", "http://tempuri.org/");

                writer.WriteElementString("InstanceId", InstanceId);                
                writer.WriteElementString("UserId", UserId);
                writer.WriteElementString("Pwd", Pwd);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "AuthADSUserResult");

                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    writer.Close();
                    return result as user.Result;

                }
            }
        }
        #endregion

        /// <summary>
        /// The target is urlIn plus "/xmllocalize", so a urlIn ending in "/" produces "//". All
        /// seven fields are written unconditionally, with self_clusterid under the element name
        /// ClusterId.
        /// </summary>
        public user.Result Report_LocalizeString (string urlIn, string UpdateTime, string UpdateUser, string FileName, string StringKey, string StringValue, string LangId,
            string self_clusterid)
        {
            string url = urlIn + "/xmllocalize";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("XmlLocalize", "http://tempuri.org/");


                writer.WriteElementString("UpdateTime", UpdateTime);
                writer.WriteElementString("UpdateUser", UpdateUser);
                writer.WriteElementString("FileName", FileName);
                writer.WriteElementString("StringKey", StringKey);
                writer.WriteElementString("StringValue", StringValue);
                writer.WriteElementString("LangId", LangId);

                writer.WriteElementString("ClusterId", self_clusterid);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string body = reader.ReadToEnd();

                    user.Result iresult = new user.Result();
                    object result = HttpPost(url, body, iresult.GetType(), "XmlLocalizeResult");

                    user.Result loginResult = result as user.Result;
                    if (loginResult == null)
                    {
                        iresult.Success = false;
                        iresult.Reason = result as string;
                        return iresult;
                    }

                    writer.Close();
                    return result as user.Result;

                }               
            }
        }

        /// <summary>
        /// GET to enumstorage expecting a List&lt;user.AppNode&gt;; the list created here only
        /// supplies that type. Any other reply yields null, with no failure object or Reason.
        /// </summary>
        public List<user.AppNode> App_EnumStorage()
        {           
            string url = UserEndPoint + "enumstorage";

            List<user.AppNode> appNodes = new List<user.AppNode> ();
            object result = HttpGet(url, appNodes.GetType(), "EnumStorageResult");
            
            return result as List<user.AppNode>;
        }

        /// <summary>
        /// Uses AppEndpoint instead of UserEndPoint and puts the Guid in the query in default form
        /// without braces, unlike SysEnumShareForUser. A reply that is not an AppNode yields null.
        /// </summary>
        public user.AppNode App_GetStorage(Guid Guid)
        {
            string url = AppEndpoint + "getstorage?uid=" + Guid.ToString();

            user.AppNode appNode = new user.AppNode ();
            object result = HttpGet(url, appNode.GetType(), "GetStorageResult");
                    
            return result as user.AppNode;
        }
    }
}
