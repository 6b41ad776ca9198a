// IxmeZa.Common.OpenStackWrapper, which the OpenStack cmdlets (Get-OpenStackToken, Get-OpenStackContainers,
// New-OpenStackContainer) call: the three OpenStack Swift calls they need, over HTTP.
// Authentication is the Swift version 1 sign-in (GET with X-Auth-User/X-Auth-Key); ListContainer lists the
// account's containers (GET on the storage URL); CreateContainer creates one (PUT). A refused call throws its WebException.
using System;
using System.IO;
using System.Net;

namespace IxmeZa.Common
{
    /// <summary>
    /// The storage URL and token of a signed-in Swift account, as Get-OpenStackContainers and
    /// New-OpenStackContainer take them.
    /// </summary>
    public class OpenStackToken
    {
        public string StorageURL { get; set; }
        public string AuthToken { get; set; }
    }

    public class OpenStackWrapper
    {
        public static OpenStackToken Authentication(string authUrl, string authUser, string authKey)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(authUrl);
            request.Method = "GET";
            request.Headers["X-Auth-User"] = authUser;
            request.Headers["X-Auth-Key"] = authKey;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                OpenStackToken token = new OpenStackToken();
                token.StorageURL = response.Headers["X-Storage-Url"];
                token.AuthToken = response.Headers["X-Auth-Token"];
                return token;
            }
        }

        /// <summary>
        /// The names of the account's containers, one a line in the service's plain-text listing.
        /// </summary>
        public static string[] ListContainer(string storageUrl, string authToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(storageUrl);
            request.Method = "GET";
            request.Headers["X-Auth-Token"] = authToken;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                // An account with no containers answers 204 with no body.
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// True when the container was created (201) or was there already (202).
        /// </summary>
        public static bool CreateContainer(string storageUrl, string authToken, string containerName)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(storageUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(containerName));
            request.Method = "PUT";
            request.Headers["X-Auth-Token"] = authToken;
            request.ContentLength = 0;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                return response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.Accepted;
            }
        }
    }
}
