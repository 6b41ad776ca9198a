/*
 * Two holders of an upload host and access token, each read from differently named XML elements.
 * UploadNode reads IPAddress and AccessToken, and UploadStorageNode reads UploadHost and
 * UploadToken.
 */
using System.Xml;

namespace GartaZo
{
    public class UploadNode
    {
        private string host;
        private string accessToken;

        public string Host { get { return host; } }
        public string AccessToken { get { return accessToken; } }

        public UploadNode(XmlNode node)
        {
            // Host takes the IPAddress element's text unchanged.
            host = node.SelectSingleNode("IPAddress").InnerText;
            accessToken = node.SelectSingleNode("AccessToken").InnerText;
        }
    }

    public class UploadStorageNode
    {
        private string host;
        private string accessToken;

        public string Host { get { return host; } }
        public string AccessToken { get { return accessToken; } }

        public UploadStorageNode(XmlNode node)
        {
            host = node.SelectSingleNode("UploadHost").InnerText;
            accessToken = node.SelectSingleNode("UploadToken").InnerText;
        }
    }
}
