using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace GartaZo
{
    /// <summary>
    /// Represents either a file or a folder that is hostd on the network.
    /// </summary>
    public class HostedItem : Transport
    {
        private AccountLogin accountLogin;
        private bool isFile;
        /// <summary>
        /// Specifies whether the hosted item is a file or folder
        /// </summary>
        public bool IsFile { get { return isFile; } }
        private string sharePath;
        /// <summary>
        /// Gets the share path of the hosted item
        /// </summary>
        public string SharePath { get { return sharePath; } }

        internal HostedItem(AccountLogin accountLogin, XmlNode node)
        {
            this.accountLogin = accountLogin;
            // Both child nodes must be present. bool.Parse accepts only "True" or "False" in any
            // case and throws FormatException for anything else.
            isFile = bool.Parse(node.SelectSingleNode("IsFile").InnerText);
            sharePath = node.SelectSingleNode("SharePath").InnerText;
        }

        /// <summary>
        /// Gets a URL for the file.  The URL will not restricted to a specific IP address and it will not expire.  After a file is hosted on the network using this method, it can be performed via a normal web GET request.
        /// </summary>
        /// <returns>A string containing the URL pointing to the file on the network.</returns>
        /// <remarks>This will only work on hosted items that are files and will throw an exception if called on a folder</remarks>
        public string GetFileURL()
        {
            if (!isFile)
            {
                throw new SDKException("Cannot get a download link for a folder.");
            }

            string downloadNode = Utilities.GetFileDownloadNode(accountLogin, sharePath);

            StringBuilder sb = new StringBuilder(downloadNode + "/" + accountLogin.AppName + "/" + accountLogin.Username);
            // A slash is added only when sharePath lacks one, so "a.txt" and "/a.txt" give the
            // same URL. An empty sharePath throws here.
            if (sharePath[0] == '/')
            {
                sb.Append(sharePath);
            }
            else
            {
                sb.Append("/" + sharePath);
            }

            UriBuilder tempUri = new UriBuilder(sb.ToString());
            // A port of -1 makes UriBuilder leave the port out of the string.
            tempUri.Port = -1;
            
            return tempUri.ToString();
        }

        internal static HostedItem[] ListHostedItems(AccountLogin accountLogin, int pageNumber, int pageSize)
        {
            APIParam[] parms = new APIParam[] { new APIParam("pageNumber", pageNumber.ToString()),
                                                new APIParam("pageSize", pageSize.ToString()) };

            XmlDocument xmlDoc = Transport.ExecuteCommand(APICommands.LIST_HOSTED_ITEMS, parms, accountLogin);


            // An empty array, not null, comes back when nothing is hosted.
            XmlNodeList list = xmlDoc.SelectNodes("Response/HostedItem");
            List<HostedItem> hostedItems = new List<HostedItem>();
            foreach (XmlNode node in list)
            {
                hostedItems.Add(new HostedItem(accountLogin, node));
            }

            return hostedItems.ToArray();
        }

        /// <summary>
        /// Performs a ToString call on the object
        /// </summary>
        /// <returns>The string value of the object.</returns>
        public override string ToString()
        {
            return (isFile ? "File" : "Folder" ) + " : " + sharePath;
        }
    }
}
