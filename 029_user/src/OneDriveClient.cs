/*
 * Wraps the drive REST endpoints for one drive. The constructor fixes a base URI under
 * /v1.0/me/drives/{driveId}/, BuildUri appends relative subpaths to it, and GetRequest stamps each
 * HttpWebRequest with the bearer token held in the shared _oauth field. Paths that begin with
 * "Shared" are routed differently: the first segment after "Shared/" names an entry in the
 * sharedWithMe listing, and GetRootShareItem looks it up to find the remote drive id and item id
 * that later requests are addressed against. MkDir, Rename, Delete and Copy catch exceptions and
 * report the outcome as a bool, while the listing and lookup methods let web exceptions reach the
 * caller. Copy starts a server-side copy and then polls it through WaitForResponse.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace user
{
    public class OneDriveClient
    {
        /// <summary>
        /// Ends with a slash so BuildUri can concatenate subpaths such as "root..." or
        /// "sharedWithMe" straight onto its path.
        /// </summary>
        private readonly Uri _baseUri;
        /// <summary>
        /// GetRequest reads AccessToken from this object on every call rather than copying it at
        /// construction.
        /// </summary>
        internal readonly OAuthToken _oauth;
        private const string DrivesSubpath = "/v1.0/me/drives/";

        public OneDriveClient(string driveId, OAuthToken oauth)
        {
            // Null is rejected before the blank check, so a missing ID gets ArgumentNullException
            // and a value such as "  " gets ArgumentException.
            if (driveId == null) throw new ArgumentNullException(nameof(driveId));
            if (string.IsNullOrWhiteSpace(driveId)) throw new ArgumentException("Invalid drive ID.", nameof(driveId));
            if (oauth == null) throw new ArgumentNullException(nameof(oauth));

            _oauth = oauth;
            // DrivesSubpath starts with a slash, so Uri resolution replaces any path on
            // OneDriveAPI.BaseUri instead of appending to it; with driveId "abc" the path becomes
            // /v1.0/me/drives/abc/.
            _baseUri = new Uri(OneDriveAPI.BaseUri, $"{DrivesSubpath}{driveId}/");
        }

        /// <summary>
        /// Gets all drives accessible to a user.
        /// </summary>
        /// <remarks>
        /// Hits API: <c>https://api.dev.onedrive.com/v1.0/me/drives</c>
        /// 
        /// MSDN Documentation: https://dev.onedrive.com/drives/list-users.htm
        /// </remarks>
        /// <param name="oauth">The OAuth token of the user to get drives for.</param>
        /// <returns>All drives accessible to the user.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="oauth"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <see cref="OAuthToken.AccessToken"/> is null.</exception>
        public static IEnumerable<DriveProperties> MeGetAllDrives(OAuthToken oauth)
        {
            // Static and independent of any instance, so the token must be passed in and validated
            // here.
            if (oauth == null) throw new ArgumentNullException(nameof(oauth));
            if (oauth.AccessToken == null) throw new ArgumentNullException($"{nameof(oauth)}.{nameof(oauth.AccessToken)}");

            // Unlike DrivesSubpath this relative path has no leading slash, so it resolves against
            // the directory part of OneDriveAPI.BaseUri.
            Uri apiUri = new Uri(OneDriveAPI.BaseUri, $"v1.0/me/drives");

            var req = (HttpWebRequest)WebRequest.Create(apiUri);
            req.Method = HttpMethod.Get.Method;
            req.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {oauth.AccessToken}");

            using (var response = (HttpWebResponse)req.GetResponse())
            using (var stream = new StreamReader(response.GetResponseStream()))
            using (var reader = new JsonTextReader(stream))
            {
                JObject responseRoot = JObject.Load(reader);
                // Select is deferred: driveType is parsed case-insensitively into OneDriveType
                // only when the caller enumerates, after the response streams are disposed, and a
                // driveType with no matching enum member throws at that point rather than here.
                IEnumerable<DriveProperties> result = responseRoot?["value"]?
                    .Select(t => new DriveProperties()
                    {
                        DriveType = (OneDriveType)Enum.Parse(typeof(OneDriveType), (string)t["driveType"], true),
                        ID = (string)t["id"],
                    });
                // A response without a "value" property leaves result null, which is turned into
                // an empty sequence.
                return result ?? Enumerable.Empty<DriveProperties>();
            }
        }
        /// <summary>
        /// Lists sharedWithMe and reshapes each entry so it reads like an ordinary item of the
        /// current drive.
        /// </summary>
        private OneDriveItemsResult SharedDir(string path)
        {
            //This is shared folder
            OneDriveItemsResult items = DirInternal(BuildUri($"sharedWithMe"));

            if (items?.value != null)
            {
                foreach (var item in items.value)
                {
                    // Slashes in names become underscores so each share name can serve as a single
                    // segment after "Shared/"; GetRootShareItem applies the same substitution so
                    // names match.
                    item.name = item.name.Replace("/", "_");
                    if (item.remoteItem != null)
                    {
                        // When the entry points at a remote item, id, file, folder and size are
                        // taken from that target rather than from the share entry.
                        item.id = item.remoteItem.id;
                        item.file = item.remoteItem.file;
                        item.folder = item.remoteItem.folder;
                        item.size = item.remoteItem.size;
                    }
                }
            }


            return items;
        }
        /// <summary>
        /// Fetches sharedWithMe again on every call and returns the first entry whose substituted
        /// name equals itemName under a case-sensitive, culture-aware String.Compare, or null when
        /// none matches.
        /// </summary>
        private OneDriveItem GetRootShareItem(string itemName)
        {
            var req = GetRequest(HttpMethod.Get, BuildUri("sharedWithMe"));

            using (var response = (HttpWebResponse)req.GetResponse())
            using (var responseStream = response.GetResponseStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(OneDriveItemsResult));
                var items = serializer.ReadObject(responseStream) as OneDriveItemsResult;

                if (items?.value != null)
                {
                    foreach (var clietn in items.value)
                    {
                        clietn.name = clietn.name.Replace("/", "_");

                        if (String.Compare(clietn.name, itemName) == 0)
                        {
                            return clietn;
                        }
                    }
                }
                return null;
            }
        }
        private OneDriveItemsResult SharedSubDir(string path)
        {
            //The string after the first slash is relative to the share root
            var index = path.IndexOf('/');
            string rootName;
            string relativepath;


            // Splits at the first slash: "Docs/a/b" gives rootName "Docs" and relativepath "a/b",
            // while "Docs" gives rootName "Docs" and an empty relativepath.
            if (index == -1)
            {
                rootName = path;
                relativepath = "";
            }
            else
            {
                rootName = path.Substring(0, index);
                relativepath = path.Substring(index+1);
            }

            // remoteItem carries both the owning drive id (via parentReference) and the item id
            // needed to address the share on its own drive.
            var remoteItem = GetRootShareItem(rootName)?.remoteItem;

            if (remoteItem == null)
            {
                return null;
            }

            string formattedpath = OneDriveAPI.FormatPath(relativepath);

            // Addressed on the sharing drive by item id, with the formatted relative path appended
            // after the id, e.g. /v1.0/me/drives/{driveId}/items/{id}{formattedpath}/children.
            var directoryPath = $"{DrivesSubpath}{remoteItem.parentReference.driveId}/items/{remoteItem.id}{formattedpath}/children";

            // Built from OneDriveAPI.BaseUri rather than BuildUri because the target drive differs
            // from this client's drive.
            return DirInternal(new Uri(OneDriveAPI.BaseUri, directoryPath));
        }
        /// <summary>
        /// Takes an absolute URL string, such as the nextLink of an earlier page; new Uri throws on
        /// a relative string. The bearer token is still attached.
        /// </summary>
        public OneDriveItemsResult ContinueDir(string url)
        {
            var req = GetRequest(HttpMethod.Get, new Uri(url));

            using (var response = (HttpWebResponse)req.GetResponse())
            using (var responseStream = response.GetResponseStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(OneDriveItemsResult));
                return serializer.ReadObject(responseStream) as OneDriveItemsResult;
            }
        }

        public OneDriveItemsResult Dir(string path)
        {
            // Exactly "Shared" (case-sensitive) lists the shares themselves; "Shared/X/..." drops
            // the 7-character "Shared/" prefix and resolves inside share X; any other path is
            // taken as relative to this drive's root.
            if  (String.Compare(path, "Shared") == 0)
            {
                return SharedDir(path);
       
            }
            else if (path.StartsWith("Shared/"))
            {
                return SharedSubDir(path.Substring(7));
            }

            string escapedPath = OneDriveAPI.FormatPath(path);

            return DirInternal(BuildUri($"root{escapedPath}/children"));
        }

        /// <summary>
        /// Posts to the children collection of the parent path; the new folder's name comes only
        /// from shortName, and the empty folder object in the body marks the new item as a folder.
        /// </summary>
        public bool MkDir(string path, string shortName)
        {
            string escapedPath = OneDriveAPI.FormatPath(path);

            var uri = BuildUri($"root{escapedPath}/children");
            
            var req = GetRequest(HttpMethod.Post, uri);
            req.ContentType = "application/json";
            try
            {

                using (var reqStream = req.GetRequestStream())
                using (var writer = new StreamWriter(reqStream))
                {
                    var jsonb = JsonConvert.SerializeObject(new { name = shortName, folder = new { } });
                    writer.Write(jsonb);
                    writer.Flush();
                    // Closing the writer closes the request stream and completes the body before
                    // GetResponse waits for the reply.
                    writer.Close();


                    // A non-success status makes GetResponse throw a WebException, which the catch
                    // turns into false.
                    using (req.GetResponse()) { }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
        public bool Rename(string path, string shortName)
        {
            path = OneDriveAPI.FormatPath(path);
            // PATCH on the item's own path with only a new name changes its name without changing
            // its parent.
            var req = GetRequest(user.OneDriveClient.HttpPatch, BuildUri("root" + path));
            req.ContentType = "application/json";
            
            var jsonb = JsonConvert.SerializeObject(new { name = shortName });

            try
            {

                using (var reqStream = req.GetRequestStream())
                using (var writer = new StreamWriter(reqStream))
                {
                    writer.Write(jsonb);
                    writer.Flush();
                    writer.Close();

                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
        public bool Delete(string path)
        {

            path = OneDriveAPI.FormatPath(path);
            try
            {
                // Success is reported as soon as GetResponse returns without throwing; an error
                // status such as not-found throws and yields false.
                var req = GetRequest(HttpMethod.Delete, BuildUri("root" + path));
                var resp = req.GetResponse();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Mirrors SharedSubDir's split and lookup, but asks for the item's content instead of its
        /// children.
        /// </summary>
        private string GetSharedDownloadLink(string path)
        {

            //The string after the first slash is relative to the share root
            var index = path.IndexOf('/');
            string rootName;
            string relativepath;


            if (index == -1)
            {
                rootName = path;
                relativepath = "";
            }
            else
            {
                rootName = path.Substring(0, index);
                relativepath = path.Substring(index + 1);
            }

            var remoteItem = GetRootShareItem(rootName)?.remoteItem;

            if (remoteItem == null)
            {
                return null;
            }

            string formattedpath = OneDriveAPI.FormatPath(relativepath);

            var downloadPath = $"{DrivesSubpath}{remoteItem.parentReference.driveId}/items/{remoteItem.id}{formattedpath}/content";
            var req = GetRequest(HttpMethod.Get, new Uri(OneDriveAPI.BaseUri, downloadPath));
            // With redirects off, the redirect response itself comes back and its Location header
            // is returned instead of being followed.
            req.AllowAutoRedirect = false;

            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                return resp.Headers["Location"];
            }

        }
        public string GetDownloadLink(string path)
        {
            // Only the "Shared/" prefix is routed to shares here; a bare "Shared" is treated as a
            // root path.
            if(path.StartsWith("Shared/"))
            {
                return GetSharedDownloadLink(path.Substring(7));

            }
            path = OneDriveAPI.FormatPath(path);
            var req = GetRequest(HttpMethod.Get, BuildUri($"root{path}/content"));
            req.AllowAutoRedirect = false;

            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                // Returns null when the response carries no Location header.
                return resp.Headers[HttpResponseHeader.Location];
            }
        }

        public OneDriveItem GetItem(string path)
        {
            // Unlike Dir, there is no special handling of "Shared" paths here.
            string escapedPath = OneDriveAPI.FormatPath(path);
            var req = GetRequest(HttpMethod.Get, BuildUri("root" + escapedPath));

            using (var response = (HttpWebResponse)req.GetResponse())
            using (var responseStream = response.GetResponseStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(OneDriveItem));
                return serializer.ReadObject(responseStream) as OneDriveItem;
            }
        }

        /*
         *  status code 303: Response Result result as follows: <filename>
         *  status code 200: Response Result result as follows: <json>
         *  status code 202: Location: url
         *  check status later
         *
         **/
        private bool WaitForResponse(string url)
        {
            // Loops at most 40 times, sleeping one second after each 202 Accepted, so the wait
            // lasts roughly 40 seconds before giving up with false.
            var count = 0;

            while (count < 40)
            {
                try
                {
                    // The monitor URL is requested without the Authorization header.
                    var req = GetRequestNoAuth("GET", url);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        // 303 and 200 both count as finished; any other status apart from 202 ends
                        // the wait with false.
                        if (resp.StatusCode == HttpStatusCode.SeeOther)
                        {
                            return true;
                        }

                        if (resp.StatusCode == HttpStatusCode.OK)
                        {
                            return true;
                        }

                        if (resp.StatusCode != HttpStatusCode.Accepted)
                        {
                            return false;
                        }

                        try
                        {
                            System.Threading.Thread.Sleep(1000);

                        }
                        catch
                        {
                        }
                    }
                }
                catch (WebException exx)
                {
                    // Error statuses arrive as WebException; 303 and 404 here are both treated as
                    // completion.
                    var resp = ((HttpWebResponse)exx.Response);
                    if (resp?.StatusCode == HttpStatusCode.SeeOther)
                    {
                        return true;
                    }
                    if (resp?.StatusCode == HttpStatusCode.NotFound)
                    {
                        return true;
                    }
                    // Any other error reply returns false, whether or not it has a readable body.
                    var stream = exx.Response?.GetResponseStream();
                    if (stream == null)
                    {
                        return false;
                    }

                    var sr = new StreamReader(stream);
                    var s = sr.ReadToEnd();
                    return false;

                }
                catch (Exception ex)
                {
                    return false;
                }

                count++;
            }
            return false;
        }
        public bool Copy(string path, string newparent, string newname)
        {
            string escapedPath = OneDriveAPI.FormatPath(path);
            // Copy is addressed by the source path, while the destination is given in the JSON
            // body.
            var uri = BuildUri($"root{escapedPath}/copy");
            var req = GetRequest(HttpMethod.Post, uri);
            req.ContentType = "application/json";
            // Asks for asynchronous handling; the reply's Location header is then used as the URL
            // to poll.
            req.Headers.Add("Prefer", "respond-async");
            try
            {
                
                using (var reqStream = req.GetRequestStream())
                using (var writer = new StreamWriter(reqStream))
                {
                    
                    // A null or empty newparent becomes the id "/"; newparent is placed in
                    // parentReference.id, so it is sent as an id value.
                    var jsonb = JsonConvert.SerializeObject(new { parentReference = new { id = string.IsNullOrEmpty(newparent) ? "/" : newparent }, name = newname });
                    writer.Write(jsonb);
                    writer.Flush();
                    writer.Close();

                    HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                    var responseurl = resp.Headers["Location"];
                    // A reply with no Location header leaves nothing to poll, so the copy is
                    // reported as failed.
                    if (string.IsNullOrEmpty(responseurl))
                    {
                        return false;
                    }
                    // The copy's result is whatever the polling loop decides.
                    return WaitForResponse(responseurl);
                }
            }
            catch (WebException ex)
            {
                var stream = ex.Response?.GetResponseStream();
                if (stream == null)
                {
                    return false;
                }
                var sr = new StreamReader(stream);
                var s = sr.ReadToEnd();
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        public string GetUploadLink(string path, string shortName)
        {
            // The path is formatted once here and passed on already formatted.
            path = OneDriveAPI.FormatPath(path);

            // Prefers an upload session URL; if that step fails or returns nothing, falls back to
            // the direct content URL, e.g. .../drives/{id}/root{path}/content.
            var uploadLink = GetUploadLinkInternal(path, shortName);
            if (!string.IsNullOrEmpty(uploadLink))
                return uploadLink;

            Uri uri = BuildUri($"root{path}/content");
            return uri.AbsoluteUri;
        }

        private string GetUploadLinkInternal(string escapedPath, string shortName)
        {
            Uri uri = BuildUri($"root{escapedPath}/createUploadSession");

            try
            {
                var req = GetRequest(HttpMethod.Post, uri);
                req.ContentType = "application/json";

                using (var reqStream = req.GetRequestStream())
                using (var writer = new StreamWriter(reqStream)) {
                
                    // A Dictionary is needed because "@name.conflictBehavior" is not a valid C#
                    // member name for an anonymous type; "replace" lets the upload overwrite an
                    // existing file of the same name.
                    var item = new Dictionary<string, string>() { { @"@name.conflictBehavior", "replace" }, { "name", shortName } };
                    var jsonb = JsonConvert.SerializeObject(new { item = item });
                    writer.Write(jsonb);
                    writer.Flush();
                    writer.Close();
                    using (var response = (HttpWebResponse)req.GetResponse())
                    using (var responseStream = new StreamReader(response.GetResponseStream())) {
                        var responsestr = responseStream.ReadToEnd();

                        // Read with Json.NET, so uploadUrl is taken from the JSON property of that
                        // name.
                        var session = JsonConvert.DeserializeObject<OneDriveUploadSession>(responsestr);

                        return session?.uploadUrl;
                    }
                }
            }
           
            catch(WebException ex) {
                // Every failure returns null, which GetUploadLink treats as the signal to use its
                // fallback.
                var stream = ex.Response?.GetResponseStream();
                if (stream == null) {
                    return null;
                }
                var sr = new StreamReader(stream);
                var s = sr.ReadToEnd();
                return null;
            } catch (Exception ex) {
                return null;
            }
        }


 
        /// <summary>
        /// GET-and-deserialize step shared by Dir, SharedDir and SharedSubDir; web errors
        /// propagate. Only one page comes back, and its nextLink can be passed to ContinueDir.
        /// </summary>
        private OneDriveItemsResult DirInternal(Uri url)
        {
            var req = GetRequest(HttpMethod.Get, url);

            using (var response = (HttpWebResponse)req.GetResponse())
            using (var responseStream = response.GetResponseStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(OneDriveItemsResult));
                return serializer.ReadObject(responseStream) as OneDriveItemsResult;
            }
        }
  
        /// <remarks>
        /// Works around .NET Framework not and .NET Core inconsistently supporting PATCH requests.
        /// </remarks>
        private static readonly HttpMethod HttpPatch = new HttpMethod("PATCH");

        /// <summary>
        /// Every authenticated request is created here, with the method name taken from the
        /// HttpMethod and the token read at call time.
        /// </summary>
        private HttpWebRequest GetRequest(HttpMethod http, Uri url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = http.Method;
            req.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _oauth.AccessToken);
            return req;
        }
        /// <summary>
        /// Takes the method as a raw string and sets no Authorization header.
        /// </summary>
        private HttpWebRequest GetRequestNoAuth(string Method, string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = Method;
            return req;
        }

        /// <summary>
        /// Concatenates onto the base path text, so subpath should not start with a slash: base
        /// path /v1.0/me/drives/abc/ plus "sharedWithMe" gives /v1.0/me/drives/abc/sharedWithMe.
        /// </summary>
        private Uri BuildUri(string subpath)
        {
            var u = new UriBuilder(_baseUri);
            u.Path += subpath;
            return u.Uri;
        }
    }
}
