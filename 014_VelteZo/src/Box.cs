/*
 * Sends authenticated HTTP requests to a storage web API rooted at VelteZoBox.apiUrl to list,
 * create, rename and delete folders and files, and maps folder listings from JSON into
 * data-contract classes. Each request method builds its URL from an item id and adds a Bearer
 * header taken from para.AccessToken. The POST and PUT calls also write a small hand-built JSON
 * body. Listing lets HTTP and parse errors propagate, while the mutating calls catch exceptions
 * and return false.
 */
using System;
using System.Net; 
using System.Xml.Serialization;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;

namespace VelteZo
{
    public class BoxClientService
    {
        /// <summary>
        /// Every request method and GetAuthHeader read AccessToken from this token, so it must be
        /// assigned before any of them runs.
        /// </summary>
        public user.OAuthToken para;
        /// <summary>
        /// Only RefreshToken reads this; GSD.AccessKeyId must be a GUID string, otherwise new Guid
        /// throws FormatException.
        /// </summary>
        public user.StorageInfo storageInfo;

        /// <summary>
        /// Returns null when no storage info is set; otherwise it returns the stored "acct_info"
        /// user setting for the account's key id and secret.
        /// </summary>
        public string RefreshToken
        {
            get
            {
                if (this.storageInfo == null)
                    return null;

                return user.ClusterSettings.GetSingleUserSetting(new Guid(this.storageInfo.GSD.AccessKeyId), this.storageInfo.GSD.SecretKey, "acct_info");
            }
        }

        /// <summary>
        /// Builds the same header the request methods add directly, as a name/value pair, e.g.
        /// Value "Bearer abc" for access token abc.
        /// </summary>
        public user.NamedValue GetAuthHeader()
        {
            user.NamedValue auHeader = new user.NamedValue();
            auHeader.Name = "Authorization";
            auHeader.Value = String.Format("{0} {1}", "Bearer", para.AccessToken);

            return auHeader;
        }

        public BoxFolderItems dir(string folderid, int offset)
        {
            // Asks for at most 999 entries from offset onward and only the listed fields; a larger
            // folder needs another call, e.g. with offset 999 for the second page, and TotalCount
            // gives the full count.
            string strURI = VelteZoBox.apiUrl + "/2.0/folders/" + folderid + "/items?fields=modified_at,path,name,id,etag,size&limit=999&offset=" + offset;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strURI);
            request.Headers.Add("Authorization", "Bearer " + para.AccessToken);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BoxFolderItems));
                    // GetResponse throws WebException on an error status, which is not caught
                    // here; "as" yields null instead of throwing if the result is not a
                    // BoxFolderItems.
                    return ser.ReadObject(stream) as BoxFolderItems;
                }
            }
        }

        public bool mkdir(string folderid, string name)
        {
            // The name is JSON-escaped so quotes or backslashes cannot break the body; folderid is
            // inserted unescaped as the parent id.
            string body = "{\"name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(name) + "\"" + ", \"parent\": {\"id\": \"" + folderid + "\"}}";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(VelteZoBox.apiUrl + "/2.0/folders");
            request.Method = "POST";

            request.Headers.Add("Authorization", "Bearer " + para.AccessToken);

            try
            {

            using (var stream = request.GetRequestStream())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(body);
                writer.Flush();
                // Closing the writer also closes the request stream, which completes the body
                // before GetResponse is called.
                writer.Close();

                // The response body is ignored; success means only that no exception was thrown.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {

                }
            }

            }
            catch (Exception)
            {
                // Network, HTTP-status and write failures all collapse into false with no detail.
                return false;
            }
            return true;

        }

        public bool deldir(string folderid)
        {
            try
            {
                // recursive=true requests that the folder be deleted together with its contents.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(VelteZoBox.apiUrl + "/2.0/folders/" + folderid +"?recursive=true");
                request.Method = "DELETE";

                request.Headers.Add("Authorization", "Bearer " + para.AccessToken);

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                }
                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern as deldir on the files path, with no query string.
        /// </summary>
        public bool delfile(string fileid)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(VelteZoBox.apiUrl + "/2.0/files/" + fileid);
                request.Method = "DELETE";

                request.Headers.Add("Authorization", "Bearer " + para.AccessToken);

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                }
                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool renamedir(string folderid, string name)
        {
            // The body carries only the new name, so the PUT renames the folder and sends no
            // parent change.
            string body = "{\"name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(name) + "\"}";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(VelteZoBox.apiUrl + "/2.0/folders/" + folderid );
            request.Method = "PUT";

            request.Headers.Add("Authorization", "Bearer " + para.AccessToken);

            try
            {

                using (var stream = request.GetRequestStream())
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(body);
                    writer.Flush();
                    writer.Close();

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {

                    }
                }

            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Mirrors renamedir on the files path.
        /// </summary>
        public bool renamefile(string fileid, string name)
        {
            string body = "{\"name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(name) + "\"}";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(VelteZoBox.apiUrl + "/2.0/files/" + fileid);
            request.Method = "PUT";

            request.Headers.Add("Authorization", "Bearer " + para.AccessToken);

            try
            {

            using (var stream = request.GetRequestStream())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(body);
                writer.Flush();
                writer.Close();

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {

                }
            }

            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }

    }

    /// <summary>
    /// One entry of a folder listing, filled by DataContractJsonSerializer from the JSON member
    /// names given below.
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class BoxEntry
    {
        [System.Runtime.Serialization.DataMember(Name = "type")]
        public string Type { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "id")]
        public string Id { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Declared as long so that sizes beyond the int range still deserialize.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "size")]
        public long Size { get; set; }

        /// <summary>
        /// Kept as the raw string from the response and not parsed into a date.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "modified_at")]
        public string LastModified { get; set; }
    }

    [System.Runtime.Serialization.DataContract()]
    public class BoxFolderItems
    {
        [System.Runtime.Serialization.DataMember(Name = "total_count")]
        public int TotalCount { get; set; }

        /// <summary>
        /// A public field, not a property, but still serialized because it carries DataMember.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "entries")]
        public BoxEntry[] Entries; 
    }

    /// <summary>
    /// Maps a JSON object whose item_collection member holds a folder listing in the same shape as
    /// BoxFolderItems.
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class BoxCollections
    {
        [System.Runtime.Serialization.DataMember(Name = "item_collection")]
        public BoxFolderItems FolderItems;
    }
}
