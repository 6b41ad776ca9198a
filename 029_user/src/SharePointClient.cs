/*
 * Wraps the SharePoint REST API under one site URL to list folders, create, delete and rename
 * folders, and hand out download and upload URLs. Each request URL is the trimmed access point
 * plus an /_api path. Path-based calls fill the caller's path into the [path] placeholder, let
 * ConvertDocumentsRoot adjust the library root, and attach NTLM credentials through AuthRequest.
 * Write calls first POST to contextinfo through GetRequestDigest and send the returned form digest
 * as X-RequestDigest. Download and upload calls make no request for the file itself; they return a
 * URL plus an encrypted ticket that the static AuthExRequest later turns back into NTLM
 * credentials for up to 12 hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Authentication;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Web;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;


namespace user
{
    public class SharePointClient
    {
        /// <summary>
        /// Site URL without a trailing slash; every request URL is this plus an /_api path.
        /// </summary>
        string m_AccessPoint;
        /// <summary>
        /// NTLM user name and password, sent with every request and packed into download and upload
        /// tickets.
        /// </summary>
        string m_UserName;
        string m_Password;
        /// <summary>
        /// SharePointWorker passes the descriptor's Bucket value here.
        /// </summary>
        string m_AuthMode;

        public SharePointClient(string AP, 
                               string UserName,
                               string Password,
                               string AuthMode)
        {
            m_AccessPoint = AP;
            m_UserName = UserName;
            m_Password = Password;
            m_AuthMode = AuthMode;

            System.Diagnostics.Trace.WriteLine("[SharePointClient]new SharePoint client:" + AP + "," + UserName);

            if (m_AccessPoint.EndsWith("/")) m_AccessPoint = m_AccessPoint.Substring(0, m_AccessPoint.Length - 1);
        }

        /// <summary>
        /// Attaches NTLM credentials with an empty domain, keyed to this request's exact URI, and
        /// turns off the process's default credentials so only these are offered.
        /// </summary>
        void AuthRequest(HttpWebRequest webRequest)
        {
            webRequest.UseDefaultCredentials = false;
            webRequest.PreAuthenticate = true;


            NetworkCredential networkCredential = new NetworkCredential(m_UserName, m_Password, "");
            CredentialCache myCache = new CredentialCache();

            myCache.Add(webRequest.RequestUri, "NTLM", networkCredential);
            webRequest.Credentials = myCache;
        }

        string ConvertDocumentsRoot(string s)
        {
            //substring 8 is for the "https://" or "http://"
            int iIndex = m_AccessPoint.Substring(8).IndexOf('/');
            if (iIndex == -1) return s;

            return s.Replace("/Shared Documents", "Shared Documents");
        }

        /// <summary>
        /// Fetches a form digest by POSTing an empty JSON object to /_api/contextinfo and returns
        /// its FormDigestValue. MkCol, Delete, Move and GetUploadSession send this value as
        /// X-RequestDigest. Returns null when the request fails with a WebException; other
        /// exceptions reach the caller.
        /// </summary>
        string GetRequestDigest()
        {

            Stream reqBodyStream = null;

            //https://msdnshared.blob.core.windows.net/media/MSDNBlogsFS/prod.evol.blogs.msdn.com/CommunityServer.Components.PostAttachments/00/10/37/97/80/sharepoint-rest.html

            StringBuilder sb = new StringBuilder();

            sb.Append(m_AccessPoint).Append("/_api/contextinfo");
            string sUrl = sb.ToString();
            sb = null;

            string jsonRequestData = "{ }";
     

            try
            {
                HttpWebRequest webReq = (HttpWebRequest)HttpWebRequest.Create(sUrl);
                webReq.Method = "POST";
                webReq.ContentType = "application/json;odata=verbose";
                // Asks for JSON without OData metadata so that FormDigestValue arrives as a
                // top-level property, which DisgestObject reads directly.
                webReq.Accept = "application/json; odata=nometadata";

                Byte[] postBytes = Encoding.UTF8.GetBytes(jsonRequestData);

                // AuthRequest and ContentLength must come before GetRequestStream, which starts
                // sending the request; HttpWebRequest rejects header changes after that.
                AuthRequest(webReq);

                webReq.ContentLength = postBytes.Length;
                reqBodyStream = webReq.GetRequestStream();
                reqBodyStream.Write(postBytes, 0, postBytes.Length);
                reqBodyStream.Flush();

                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    using (Stream respBodyStream = webResp.GetResponseStream())
                    {
                        DataContractJsonSerializer reader = new DataContractJsonSerializer(typeof(DisgestObject));
                        DisgestObject respObj = reader.ReadObject(respBodyStream) as DisgestObject;
                        return respObj.FormDigestValue;
                    }
                }
            }
            catch (WebException ex)
            {
                Trace.WriteLine("failed : " + ex.Message);

                Stream stream = ex.Response == null ? null : ex.Response.GetResponseStream();
                if (stream == null)
                {
                    return null;
                }
                StreamReader re = new StreamReader(stream);
                String ourResponse = re.ReadToEnd();
                return null;
            }
            finally
            {
                // Closes the request stream on every path, including when GetResponse throws.
                if (reqBodyStream != null)
                {
                    reqBodyStream.Close();
                }
            }
        }

        /// <summary>
        /// Turns one Atom entry from a Files or Folders listing into a FileNode. It reads the first
        /// child named "content", then its properties element, and matches Name, Length and
        /// TimeLastModified case-insensitively by local name, so the namespace prefix does not
        /// matter. When no Length is present Size keeps its default; a non-numeric Length makes
        /// long.Parse throw.
        /// </summary>
        private void AddNodeEntry(List<FileNode> contents, XmlNode node, bool IsFolder)
        {
            FileNode fileNode = new FileNode();
            fileNode.IsFolder = IsFolder;


            foreach (XmlNode child in node.ChildNodes)
            {
                // Name includes any prefix, so this matches only an unprefixed content element,
                // unlike the LocalName tests below.
                if (child.Name != "content") continue;

                foreach (XmlNode c in child.ChildNodes)
                {
                    if (c.LocalName != "properties") continue;

                    foreach (XmlNode p in c.ChildNodes)
                    {
                        if (String.Compare(p.LocalName,"Name", true) == 0) fileNode.Key = p.InnerText;
                        else if (String.Compare(p.LocalName,"Length", true) == 0) fileNode.Size = long.Parse(p.InnerText);
                        else if (String.Compare(p.LocalName,"timelastmodified", true) == 0) fileNode.LastModified = p.InnerText;
                    }
                }

                // Only the first content element is read.
                break;
            }

            // Entries without a Name are skipped, so contents only grows by named items.
            if (!String.IsNullOrEmpty(fileNode.Key)) contents.Add(fileNode);
        }

        /// <summary>
        /// Appends the subfolders of Path to contents with IsFolder set, using the Folders
        /// collection of the same folder ListDir reads files from. Path is relative to the library
        /// root: null, empty or "/" mean the root, and anything else becomes "/"+Path, e.g.
        /// "docs/a" gives decodedUrl='/Shared Documents/docs/a'. A failed request throws
        /// WebException to the caller.
        /// </summary>
        public void ListDirFolders(List<FileNode> contents, string Path)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(m_AccessPoint).Append("/_api/web/GetFolderByServerRelativePath(decodedUrl='/Shared Documents[path]')/Folders");
            string sUrl = sb.ToString();
            DirResult lr = new DirResult();

            // The root adjustment runs before [path] is filled in, so only the library prefix can
            // change, never the caller's path.
            sUrl = ConvertDocumentsRoot(sUrl);
            //share point 2013 using "Shared Documents", re is ""
            if (!String.IsNullOrEmpty(Path) && String.Compare(Path, "/") != 0) sUrl = sUrl.Replace("[path]", "/" + Path);
            else sUrl = sUrl.Replace("[path]", "");


            HttpWebRequest webReq = (HttpWebRequest)HttpWebRequest.Create(sUrl);
            webReq.Method = "GET";
            AuthRequest(webReq);
            using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
            {
                using (Stream respBodyStream = webResp.GetResponseStream())
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(respBodyStream);

                    // Create an XmlNamespaceManager for resolving namespaces. 
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);


                    Uri uri = new Uri(sUrl);
                    int iCutPos = HttpUtility.UrlDecode(uri.AbsolutePath).Length;

                    // Only direct children of the feed named entry are converted; each becomes one
                    // folder node.
                    foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                    {
                        if (node.Name != "entry") continue;

                        AddNodeEntry(contents, node, true);
                    }
                }
            }

        }

        /// <summary>
        /// Lists the files in Path and then its folders into one Contents list: files come first
        /// and ListDirFolders appends the folders. A WebException from either request propagates,
        /// so a half-filled result is never returned normally.
        /// </summary>
        public DirResult ListDir(string Path)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(m_AccessPoint).Append("/_api/web/GetFolderByServerRelativePath(decodedUrl='/Shared Documents[path]')/files");
            string sUrl = sb.ToString();
            DirResult lr = new DirResult();

            sUrl = ConvertDocumentsRoot(sUrl);
            //share point 2013 using "Shared Documents", re is ""
            if (!String.IsNullOrEmpty(Path) && String.Compare(Path, "/") != 0) sUrl = sUrl.Replace("[path]", "/" + Path);
            else sUrl = sUrl.Replace("[path]", "");


            HttpWebRequest webReq = (HttpWebRequest)HttpWebRequest.Create(sUrl);
            webReq.Method = "GET";
            AuthRequest(webReq);
            using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse()) 
            {
                using (Stream respBodyStream = webResp.GetResponseStream())
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(respBodyStream);

                    // Create an XmlNamespaceManager for resolving namespaces. 
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);


                    Uri uri = new Uri(sUrl);
                    int iCutPos = HttpUtility.UrlDecode(uri.AbsolutePath).Length;

                    // Success and Contents are set before the loop so that ListDirFolders can
                    // append to the same list afterwards.
                    lr.Success = true;
                    lr.Contents = new List<FileNode>();


                    foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                    {
                        if (node.Name != "entry") continue;

                        AddNodeEntry(lr.Contents, node, false);
                    }

                }
            }

            if (lr.Success)
            {
                ListDirFolders(lr.Contents, Path);
            }
         
            return lr;
        }

        /// <summary>
        /// Creates the folder at Path under the library root by POSTing an SP.Folder object with
        /// its ServerRelativeUrl to /_api/web/Folders. Returns true once the server answers with a
        /// success status, because HttpWebRequest throws WebException for error statuses. Returns
        /// false when no digest could be fetched or the request fails.
        /// </summary>
        public bool MkCol(string Path)
        {
            //https://msdnshared.blob.core.windows.net/media/MSDNBlogsFS/prod.evol.blogs.msdn.com/CommunityServer.Components.PostAttachments/00/10/37/97/80/sharepoint-rest.html
            string sDigest = GetRequestDigest();


            Stream reqBodyStream = null;
            StringBuilder sb = new StringBuilder();

            sb.Append(m_AccessPoint).Append("/_api/web/Folders"); 

            string sUrl = sb.ToString();
            sb = null;

            // Example: Path "docs/new" on a host-only access point gives ServerRelativeUrl
            // '/Shared Documents/docs/new'; on a site URL with its own path, ConvertDocumentsRoot
            // removes the leading slash.
            string jsonRequestData = "{ '__metadata': { 'type': 'SP.Folder' }, 'ServerRelativeUrl': '/Shared Documents[path]'}";
            jsonRequestData = ConvertDocumentsRoot(jsonRequestData);
            if (!String.IsNullOrEmpty(Path) && String.Compare(Path, "/") != 0) jsonRequestData = jsonRequestData.Replace("[path]", "/" + Path);
            else jsonRequestData = jsonRequestData.Replace("[path]","");

            // An empty or null digest ends here with false, before any folder request is sent.
            if (String.IsNullOrEmpty(sDigest)) return false;


            try
            {
                HttpWebRequest webReq = (HttpWebRequest)HttpWebRequest.Create(sUrl);
                webReq.Method = "POST";
                webReq.ContentType = "application/json;odata=verbose";
                webReq.Headers.Add("X-RequestDigest", sDigest);

                Byte[] postBytes = Encoding.UTF8.GetBytes(jsonRequestData);

                AuthRequest(webReq);

                webReq.ContentLength = postBytes.Length;
                reqBodyStream = webReq.GetRequestStream();
                reqBodyStream.Write(postBytes, 0, postBytes.Length);
                reqBodyStream.Flush();

                // The response body is not read; reaching this point means the status was a
                // success.
                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    using (Stream respBodyStream = webResp.GetResponseStream())
                    {
                    }
                }

                return true;

            }
            catch (WebException ex)
            {
                Trace.WriteLine("failed : " + ex.Message);

                Stream stream = ex.Response == null ? null : ex.Response.GetResponseStream();
                if (stream == null)
                {
                    return false;
                }
                StreamReader re = new StreamReader(stream);
                String ourResponse = re.ReadToEnd();
                return false;
            }
            finally
            {
                if (reqBodyStream != null)
                {
                    reqBodyStream.Close();
                }
            }
        }

        /// <summary>
        /// Deletes the folder at Path by POSTing to its GetFolderByServerRelativeUrl resource with
        /// X-HTTP-Method DELETE, which carries the DELETE verb over POST. IF-MATCH "*" matches any
        /// ETag, so no version check applies. Returns true on any success status and false on a
        /// WebException or any other exception.
        /// </summary>
        public bool Delete(string Path)
        {
            string sDigest = GetRequestDigest();
            StringBuilder sb = new StringBuilder();

            sb.Append(m_AccessPoint).Append("/_api/web/GetFolderByServerRelativeUrl('/Shared Documents[path]')");
          

            string sUrl = sb.ToString();
            sUrl = ConvertDocumentsRoot(sUrl);
            if (!String.IsNullOrEmpty(Path) && String.Compare(Path, "/") != 0) sUrl = sUrl.Replace("[path]", "/" + Path);
            else sUrl = sUrl.Replace("[path]", "");

            try
            {
                HttpWebRequest webReq = (HttpWebRequest)HttpWebRequest.Create(sUrl);

                AuthRequest(webReq);

                webReq.Method = "POST";
                webReq.ContentType = "application/json;odata=verbose";
                webReq.Headers.Add("X-RequestDigest", sDigest);
                webReq.Headers.Add("X-HTTP-Method", "DELETE");
                webReq.Headers.Add("IF-MATCH", "*");
                // No body is sent, so ContentLength 0 is set explicitly for the POST.
                webReq.ContentLength = 0;

                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    return true;
                }

            }
            catch (WebException ex)
            {
                Trace.WriteLine("failed : " + ex.Message);

                Stream stream = ex.Response == null ? null : ex.Response.GetResponseStream();
                if (stream == null)
                {
                    return false;
                }
                StreamReader re = new StreamReader(stream);
                String ourResponse = re.ReadToEnd();
                return false;
            }
            catch (Exception ex)
            {
            }

            return false;
        }

        /// <summary>
        /// Renames the folder at Path by MERGE-ing a new Name onto it. Only the last segment of
        /// NewPath is sent, so the item stays in its current parent: NewPath "root/a/new" gives the
        /// body { 'Name': 'new' }. Returns true on a success status and false on any exception.
        /// </summary>
        public bool Move(string Path, string NewPath)
        {
            string sDigest = GetRequestDigest(); 

            StringBuilder sb = new StringBuilder();
            //https://msdnshared.blob.core.windows.net/media/MSDNBlogsFS/prod.evol.blogs.msdn.com/CommunityServer.Components.PostAttachments/00/10/37/97/80/sharepoint-rest.html
            sb.Append(m_AccessPoint).Append("/_api/web/GetFolderByServerRelativePath(decodedUrl='/Shared Documents[path]')");
            

            string sUrl = sb.ToString();
            sUrl = ConvertDocumentsRoot(sUrl);

            string sNewName = NewPath;
            int iIndex = NewPath.LastIndexOf('/');
            string jsonRequestData = "{ 'Name': '[NewName]' }";

            Stream rs = null;
            // Without a '/', the whole NewPath is the new name.
            if (iIndex != -1) sNewName = NewPath.Substring(iIndex + 1);
            jsonRequestData = jsonRequestData.Replace("[NewName]", sNewName);

            sb = null;

            if (!String.IsNullOrEmpty(Path) && String.Compare(Path, "/") != 0) sUrl = sUrl.Replace("[path]", "/" + Path);
            else sUrl = sUrl.Replace("[path]", "");

            try
            {
                HttpWebRequest webReq = (HttpWebRequest)HttpWebRequest.Create(sUrl);

                AuthRequest(webReq);

                webReq.Method = "POST";
                webReq.ContentType = "application/json;odata=verbose";
                webReq.Headers.Add("X-RequestDigest", sDigest);
                webReq.Headers.Add("X-HTTP-Method", "MERGE");
                webReq.Headers.Add("IF-MATCH", "*");

                Byte[] postBytes = Encoding.UTF8.GetBytes(jsonRequestData);


                webReq.ContentLength = postBytes.Length;
                rs = webReq.GetRequestStream();
                rs.Write(postBytes, 0, postBytes.Length);
                rs.Flush();


                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    return true;
                }

            }
            catch (WebException ex)
            {
                Trace.WriteLine("failed : " + ex.Message);

                Stream stream = ex.Response == null ? null : ex.Response.GetResponseStream();
                if (stream == null)
                {
                    return false;
                }
                StreamReader re = new StreamReader(stream);
                String ourResponse = re.ReadToEnd();
                return false;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a direct $value URL for the file at Path plus a ticket from which AuthExRequest
        /// can rebuild credentials; no request is made here. Path is split at its last '/':
        /// "a/b/c.txt" yields folder "/a/b" and Files('c.txt'), while "c.txt" and "/c.txt" both use
        /// the library root. Path must not be null, since LastIndexOf is called outside the try.
        /// </summary>
        public DownloadResult GetDownloadSession(string Path)
        {
            DownloadResult ur = new DownloadResult();

            string sDir = null;
            string sFileName = null;

            string sURL = m_AccessPoint + "/_api/web/GetFolderByServerRelativePath(decodedUrl='/Shared Documents[path]')/Files('[FileName]')/$value";
            sURL = ConvertDocumentsRoot(sURL);

            int iIndex = Path.LastIndexOf('/');
            if (iIndex == -1)
            {
                sDir = "";
                sFileName = Path;
            }
            else
            {
                sDir = Path.Substring(0, iIndex);
                sFileName = Path.Substring(iIndex + 1);
            }

            if (!String.IsNullOrEmpty(sDir) && String.Compare(sDir, "/")!=0) sURL = sURL.Replace("[path]", "/" + sDir);
            else sURL = sURL.Replace("[path]", "");

            sURL = sURL.Replace("[FileName]", sFileName);




            try
            {
                ur.Url = sURL;

                ur.Meta = new List<NamedValue>();

                NamedValue nv = new NamedValue();
                // The ticket holds the user name, the password and the local creation time in
                // sortable "s" format, separated by newlines; AuthExRequest splits on '\n' and
                // checks the time against a 12-hour window.
                string sTicket = m_UserName;
                sTicket += "\n";
                sTicket += m_Password;
                sTicket += "\n";
                sTicket += DateTime.Now.ToString("s");

                // Mode 1 must match the Decrypt call in AuthExRequest; '+' is swapped for ':' here
                // and swapped back there.
                sTicket = AccessTicket.Encrypt(sTicket, 1);
                sTicket = sTicket.Replace('+', ':');
                nv.Name = "SharePointTicket";
                nv.Value = sTicket;

                ur.Meta.Add(nv);

                ur.Success = true;
            }
            catch (Exception ex)
            {
                ur.Reason = ex.Message;
            }

            return ur;
        }

        /// <summary>
        /// Uses the same path split and ticket as GetDownloadSession, but targets Files/add with
        /// overwrite=true and reports POST as the method. It also fetches a fresh form digest and
        /// returns it as X-RequestDigest meta for the later upload. If that fetch fails the value
        /// is null while Success is still set.
        /// </summary>
        public UploadResult GetUploadSession(string Path)
        {
            //http://msdn.microsoft.com/en-us/library/hh185014(v=office.14).aspx
            //POST http://<site url>/_api/web/GetFolderByServerRelativePath(decodedUrl='<folder url>')/Files/add(url='<file name>',overwrite=true)

            string sDir = null;
            string sFileName = null;

            string sURL = m_AccessPoint + "/_api/web/GetFolderByServerRelativePath(decodedUrl='/Shared Documents[path]')/Files/add('[FileName]',overwrite=true)";
            sURL = ConvertDocumentsRoot(sURL);

            int iIndex = Path.LastIndexOf('/');
            if (iIndex == -1)
            {
                sDir = "";
                sFileName = Path;
            }
            else
            {
                sDir = Path.Substring(0, iIndex);
                sFileName = Path.Substring(iIndex + 1);
            }

            if (!String.IsNullOrEmpty(sDir) && String.Compare(sDir, "/") != 0) sURL = sURL.Replace("[path]", "/" + sDir);
            else sURL = sURL.Replace("[path]", "");

            sURL = sURL.Replace("[FileName]", sFileName);

            UploadResult ur = new UploadResult();

            try
            {

                ur.Url = sURL;
                ur.Method = "POST";

                ur.Meta = new List<NamedValue>();

                NamedValue nv = new NamedValue();
                string sTicket = m_UserName;
                sTicket += "\n";
                sTicket += m_Password;
                sTicket += "\n";
                sTicket += DateTime.Now.ToString("s");

                sTicket = AccessTicket.Encrypt(sTicket, 1);
                sTicket = sTicket.Replace('+', ':');
                nv.Name = "SharePointTicket";
                nv.Value = sTicket;

                ur.Meta.Add(nv);


                nv = new NamedValue();
                nv.Name = "X-RequestDigest";
                nv.Value = GetRequestDigest();
                ur.Meta.Add(nv);

                ur.Success = true;
            }
            catch (Exception ex)
            {
                ur.Reason = ex.Message;   
            }

            return ur;
        }

        /// <summary>
        /// Restores NTLM credentials on a request from a ticket made by GetDownloadSession or
        /// GetUploadSession. It swaps ':' back to '+', decrypts with mode 1 and expects at least
        /// user, password and time lines. A ticket more than 12 hours old is refused, e.g. one made
        /// at 09:00 and used at 22:00 is 13 hours old. Any failure, including decrypt or date-parse
        /// errors, leaves the request without these credentials.
        /// </summary>
        public static void AuthExRequest(WebRequest webRequest, string t)
        {
            try
            {
                t = t.Replace(':', '+');

                string[] usernamepasswaord = AccessTicket.Decrypt(t, 1).Split('\n');
                if (usernamepasswaord.Length < 3)
                {
                    Trace.WriteLine("[AuthExRequest]: invalid ticket");
                    return;
                }

                DateTime tokenTime = DateTime.Parse(usernamepasswaord[2]);
                if ((DateTime.Now - tokenTime).TotalHours > 12)
                {
                    Trace.WriteLine("[AuthExRequest]failed:ticket expired:" + usernamepasswaord[0]);
                    return;
                }

                // Same settings as AuthRequest, but keyed to this request's own URI and to the
                // ticket's user.
                webRequest.UseDefaultCredentials = false;
                webRequest.PreAuthenticate = true;


                NetworkCredential networkCredential = new NetworkCredential(usernamepasswaord[0], usernamepasswaord[1], "");
                CredentialCache myCache = new CredentialCache();

                myCache.Add(webRequest.RequestUri, "NTLM", networkCredential);
                webRequest.Credentials = myCache;

            }
            catch (Exception ex)
            {
            }


        }
    }

}
