// Stand-in for the Rackspace Cloud Files / OpenStack Swift client library (Rackspace.CloudFiles.*, with
// the OpenStack Keystone connection ConnectionEx), which no package registry serves. It holds only the
// members OpenStackWorker and RackSpaceWorker use, and talks to a Swift object store over its REST API:
// Connection signs in with the version 1 auth call, ConnectionEx with Keystone version 2 (tokens).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using user;

namespace Rackspace.CloudFiles
{
    public enum GetListParameters
    {
        Limit,
        ItemLimit,
        Marker,
        Prefix,
        Path,
        Delimiter
    }

    public static class Utils
    {
        public enum AuthUrl
        {
            US,
            UK
        }

        // Dates stay text: the worker keeps and compares the service's own time strings.
        internal static JToken Parse(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        internal static Uri GetAuthUri(AuthUrl url)
        {
            return new Uri(url == AuthUrl.UK ? "https://lon.auth.api.rackspacecloud.com/v1.0" : "https://auth.api.rackspacecloud.com/v1.0");
        }
    }

    public class UserCredentials
    {
        public UserCredentials(string username, string api_access_key, Utils.AuthUrl authUrl)
            : this(Utils.GetAuthUri(authUrl), username, api_access_key)
        {
        }

        public UserCredentials(Uri authUrl, string username, string api_access_key)
        {
            AuthUrl = authUrl;
            Username = username;
            Api_access_key = api_access_key;
        }

        public Uri AuthUrl { get; private set; }
        public string Username { get; private set; }
        public string Api_access_key { get; private set; }
    }

    public class StorageItemInformation
    {
        public WebHeaderCollection headers { get; internal set; }
        public string ContentLength { get; internal set; }
        public string ContentType { get; internal set; }
        public string ETag { get; internal set; }
        public string LastModified { get; internal set; }
    }

    /// <summary>A connection to a Swift object store; it signs in on first use.</summary>
    public class Connection
    {
        readonly UserCredentials m_Credentials;
        protected string m_StorageUrl;
        protected string m_Token;

        protected Connection()
        {
        }

        public Connection(UserCredentials credentials)
        {
            m_Credentials = credentials;
        }

        public bool IsAuthenticated()
        {
            try
            {
                Authenticate();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Signs in when there is no token yet; a refused sign-in throws AuthenticationFailedException.</summary>
        protected virtual void Authenticate()
        {
            if (m_Token != null)
                return;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_Credentials.AuthUrl);
            req.Method = "GET";
            req.Headers["X-Auth-User"] = m_Credentials.Username;
            req.Headers["X-Auth-Key"] = m_Credentials.Api_access_key;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    m_StorageUrl = resp.Headers["X-Storage-Url"];
                    m_Token = resp.Headers["X-Auth-Token"];
                }
            }
            catch (WebException ex)
            {
                if (Status(ex) == HttpStatusCode.Unauthorized)
                    throw new Exceptions.AuthenticationFailedException(ex.Message);
                throw;
            }
        }

        static HttpStatusCode Status(WebException ex)
        {
            HttpWebResponse resp = ex.Response as HttpWebResponse;
            return resp == null ? 0 : resp.StatusCode;
        }

        string Address(string container, string item)
        {
            string url = m_StorageUrl.TrimEnd('/');
            if (container.Length > 0)
                url += "/" + Uri.EscapeDataString(container);
            if (item != null)
                url += "/" + string.Join("/", Array.ConvertAll(item.Split('/'), Uri.EscapeDataString));
            return url;
        }

        // Sends one request to the store; a refused token is dropped and reported as AuthenticationFailedException.
        HttpWebResponse Send(string method, string container, string item, string query, Action<HttpWebRequest> prepare)
        {
            Authenticate();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Address(container, item) + (query ?? ""));
            req.Method = method;
            req.Headers["X-Auth-Token"] = m_Token;
            if (method == "PUT" || method == "POST")
                req.ContentLength = 0;
            if (prepare != null)
                prepare(req);
            try
            {
                return (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                if (Status(ex) == HttpStatusCode.Unauthorized)
                {
                    m_Token = null;
                    throw new Exceptions.AuthenticationFailedException(ex.Message);
                }
                throw;
            }
        }

        public List<string> GetContainers()
        {
            List<string> containers = new List<string>();
            using (HttpWebResponse resp = Send("GET", "", null, "?format=json", null))
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                string body = sr.ReadToEnd();
                if (body.Trim().Length > 0)
                {
                    foreach (JToken c in Utils.Parse(body))
                        containers.Add((string)c["name"]);
                }
            }
            return containers;
        }

        public void CreateContainer(string containerName)
        {
            Send("PUT", containerName, null, null, null).Close();
        }

        /// <summary>
        /// One page of the container listing. Keys are relative to the folder part of the prefix
        /// (after its last '/'); folders come without their trailing '/'. The folder named by a prefix
        /// that ends in '/' (its marker object) is not listed but sets containSelf. marker is the last
        /// name of a full page.
        /// </summary>
        public OpenStackDirResult GetContainerItemListXml(string containerName, Dictionary<GetListParameters, string> parameters)
        {
            StringBuilder query = new StringBuilder("?format=json");
            string prefix = "";
            int limit = 10000;
            foreach (KeyValuePair<GetListParameters, string> p in parameters)
            {
                string name = p.Key == GetListParameters.ItemLimit ? "limit" : p.Key.ToString().ToLowerInvariant();
                query.Append('&').Append(name).Append('=').Append(HttpUtility.UrlEncode(p.Value));
                if (p.Key == GetListParameters.Prefix)
                    prefix = p.Value ?? "";
                if (p.Key == GetListParameters.ItemLimit || p.Key == GetListParameters.Limit)
                    int.TryParse(p.Value, out limit);
            }

            OpenStackDirResult result = new OpenStackDirResult();
            result.files = new List<FileNode>();
            int cut = prefix.LastIndexOf('/') + 1;
            JArray items;
            using (HttpWebResponse resp = Send("GET", containerName, null, query.ToString(), null))
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                string body = sr.ReadToEnd();
                items = body.Trim().Length == 0 ? new JArray() : (JArray)Utils.Parse(body);
            }

            string last = null;
            foreach (JToken item in items)
            {
                string subdir = (string)item["subdir"];
                string name = subdir ?? (string)item["name"];
                last = name;
                if (subdir == null && name.Length == cut)
                {
                    result.containSelf = true;
                    continue;
                }

                FileNode node = new FileNode(name.Substring(cut).TrimEnd('/'));
                node.IsFolder = subdir != null || name.EndsWith("/");
                if (subdir == null)
                {
                    node.Size = (long)item["bytes"];
                    node.ETag = (string)item["hash"];
                    node.LastModified = LastModified((string)item["content_type"], (string)item["last_modified"]);
                }
                result.files.Add(node);
            }
            if (items.Count >= limit)
                result.marker = last;
            return result;
        }

        // The worker keeps an item's own modification time in its content type, "application/glad_<time>".
        static string LastModified(string contentType, string stored)
        {
            if (contentType != null && contentType.StartsWith("application/glad_"))
                return contentType.Substring("application/glad_".Length);
            return stored;
        }

        public StorageItemInformation GetStorageItemInformation(string containerName, string storageItemName)
        {
            using (HttpWebResponse resp = Send("HEAD", containerName, storageItemName, null, null))
            {
                StorageItemInformation info = new StorageItemInformation();
                info.headers = resp.Headers;
                info.ContentLength = resp.Headers["Content-Length"];
                info.ContentType = resp.Headers["Content-Type"];
                info.ETag = resp.Headers["ETag"];
                info.LastModified = resp.Headers["Last-Modified"];
                return info;
            }
        }

        public void DeleteStorageItem(string containerName, string storageItemName)
        {
            Send("DELETE", containerName, storageItemName, null, null).Close();
        }

        /// <summary>Keeps the given time (ISO 8601) as the item's own modification time.</summary>
        public void SetStorageItemLastModified(string containerName, string storageItemName, string lastModified)
        {
            Send("POST", containerName, storageItemName, null, req => req.ContentType = "application/glad_" + lastModified).Close();
        }

        /// <summary>Server-side copy; a non-empty lastModified is kept as the copy's modification time.</summary>
        public void CopyStorageItem(string containerName, string sourceItemName, string destinationItemName, string lastModified)
        {
            Send("PUT", containerName, destinationItemName, null, req =>
            {
                req.Headers["X-Copy-From"] = "/" + Uri.EscapeDataString(containerName) + "/" + string.Join("/", Array.ConvertAll(sourceItemName.Split('/'), Uri.EscapeDataString));
                if (!string.IsNullOrEmpty(lastModified))
                    req.ContentType = "application/glad_" + lastModified;
            }).Close();
        }

        public void PutStorageItem(string containerName, Stream storageStream, string remoteStorageItemName)
        {
            Send("PUT", containerName, remoteStorageItemName, null, req =>
            {
                if (storageStream == null)
                    return;
                req.ContentLength = storageStream.Length;
                using (Stream rs = req.GetRequestStream())
                    storageStream.CopyTo(rs);
            }).Close();
        }

        /// <summary>The signed download request, for the client to send itself.</summary>
        public DownloadResult GetStorageItemNoSubmit(string containerName, string storageItemName)
        {
            Authenticate();
            DownloadResult result = new DownloadResult();
            result.Url = Address(containerName, storageItemName);
            result.Meta = new List<NamedValue> { new NamedValue { Name = "X-Auth-Token", Value = m_Token } };
            result.StatusCode = HttpStatusCode.OK;
            result.Success = true;
            return result;
        }

        /// <summary>The signed upload request (PUT), for the client to send itself.</summary>
        public UploadResult PutStorageItemNoSubmit(string containerName, string storageItemName)
        {
            Authenticate();
            UploadResult result = new UploadResult();
            result.Url = Address(containerName, storageItemName);
            result.Method = "PUT";
            result.Meta = new List<NamedValue> { new NamedValue { Name = "X-Auth-Token", Value = m_Token } };
            return result;
        }
    }

    /// <summary>
    /// A connection that signs in with OpenStack Keystone version 2 (POST {identity}/tokens) and takes
    /// the object-store address of its region from the service catalog.
    /// </summary>
    public class ConnectionEx : Connection
    {
        readonly string m_IdentityUrl, m_Region, m_AccessKey, m_UserName, m_Secret, m_VendorId;
        DateTime m_Expires;

        public ConnectionEx(string identityUrl, string region, string accessKey, string userName, string secret, string vendorId)
        {
            m_IdentityUrl = identityUrl;
            m_Region = region;
            m_AccessKey = accessKey;
            m_UserName = userName;
            m_Secret = secret;
            m_VendorId = vendorId;
        }

        /// <summary>Whole hours the token has left; 0 before sign-in.</summary>
        public int TokenTtlHour
        {
            get { return m_Token == null ? 0 : (int)(m_Expires - DateTime.UtcNow).TotalHours; }
        }

        protected override void Authenticate()
        {
            if (m_Token != null && m_Expires > DateTime.UtcNow)
                return;

            // With a user name: password sign-in to the tenant named by the access key (the storage-config cmdlet marks it
            // "tenantID::" or "tenantName::"); without one, the access key / secret key pair.
            bool tenantId = m_AccessKey.StartsWith("tenantID::");
            string tenant = tenantId ? m_AccessKey.Substring(10) : m_AccessKey.StartsWith("tenantName::") ? m_AccessKey.Substring(12) : m_AccessKey;
            JObject auth = string.IsNullOrEmpty(m_UserName)
                ? new JObject(new JProperty("apiAccessKeyCredentials", new JObject(new JProperty("accessKey", m_AccessKey), new JProperty("secretKey", m_Secret))))
                : new JObject(new JProperty("passwordCredentials", new JObject(new JProperty("username", m_UserName), new JProperty("password", m_Secret))),
                              new JProperty(tenantId ? "tenantId" : "tenantName", tenant));
            byte[] body = Encoding.UTF8.GetBytes(new JObject(new JProperty("auth", auth)).ToString());

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_IdentityUrl.TrimEnd('/') + "/tokens");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.ContentLength = body.Length;
            JObject access;
            try
            {
                using (Stream rs = req.GetRequestStream())
                    rs.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    access = (JObject)Utils.Parse(sr.ReadToEnd())["access"];
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                    throw new Exceptions.AuthenticationFailedException(ex.Message);
                throw;
            }

            string storageUrl = null;
            foreach (JToken service in access["serviceCatalog"])
            {
                if ((string)service["type"] != "object-store")
                    continue;
                foreach (JToken endpoint in service["endpoints"])
                {
                    if (storageUrl == null || string.Compare((string)endpoint["region"], m_Region, true) == 0)
                        storageUrl = (string)endpoint["publicURL"];
                }
            }
            if (storageUrl == null)
                throw new Exceptions.AuthenticationFailedException("no object-store in the service catalog of " + m_IdentityUrl);

            m_StorageUrl = storageUrl;
            m_Expires = DateTime.Parse((string)access["token"]["expires"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            m_Token = (string)access["token"]["id"];
        }
    }
}

namespace Rackspace.CloudFiles.Exceptions
{
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string message) : base(message)
        {
        }
    }
}

namespace Rackspace.CloudFiles.Domain { }
namespace Rackspace.CloudFiles.Authentication { }
namespace Rackspace.CloudFiles.Authentication.AuthenticationManager { }
namespace Rackspace.CloudFiles.Request { }
