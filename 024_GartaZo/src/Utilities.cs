using System.Collections.Generic;
using System.Xml;
using System.Text;


namespace GartaZo
{
    /// <summary>
    /// collection of utility methods built off of Transport that may make some operations a bit easier.
    /// </summary>
    class Utilities : Transport
    {

        /// <summary>
        /// Gets a list of 1 file download node for the specified filePath
        /// </summary>
        /// <param name="accountLogin"></param>
        /// <param name="filePath">/path/to/file</param>
        /// <returns>Returns back an array of download nodes for the specified files.</returns>
        internal static string GetFileDownloadNode(AccountLogin accountLogin, string filePath)
        {

            // Sends one path and returns the first DownloadNode. The indexing throws if the reply
            // holds none.
            string[] filePaths = new string[] { filePath };
            return GetFileDownloadNodes(accountLogin, filePaths)[0];


        }

        /// <summary>
        /// Gets a list of paths to nodes which users may download data from.
        /// </summary>
        /// <param name="accountLogin"></param>
        /// <param name="filePaths">"filePath1=/path/to/file/file1" and so on</param>
        /// <returns>Returns back an array of download nodes for the specified files.</returns>
        private static string[] GetFileDownloadNodes(AccountLogin accountLogin, string[] filePaths)
        {
            List<APIParam> paraList = new List<APIParam>();

            foreach (string s in filePaths)
            {
                paraList.Add(new APIParam("filePath", s));
            }

            XmlDocument doc = ExecuteCommand(APICommands.GET_DOWNLOAD_NODES, paraList.ToArray(), accountLogin);

            List<string> downloadNodes = new List<string>();

            XmlNodeList nodeList = doc.SelectNodes("Response/DownloadNode");

            foreach (XmlNode x in nodeList)
            {
                downloadNodes.Add(x.InnerText);
            }


            return downloadNodes.ToArray();

        }

        /// <summary>
        /// /IMFS/GetDownloadLinks replacement to /IMFS/GetDownloadNodes
        /// 
        /// Gets a list of download links which users may use to retireve their data (via a web browser perhaps).
        /// 
        /// 
        /// </summary>
        /// <param name="accountLogin"></param>
        /// <param name="filePaths"></param>
        /// <param name="expiration">the number of seconds (relative to retrieval time) that the links will be valid for</param>
        /// <param name="restrictedIP">restricts the download links to a single ip</param>
        /// <returns></returns>
        internal static string[] GetFileDownloadLinks(AccountLogin accountLogin, string[] filePaths, int expiration, string restrictedIP)
        {
            List<APIParam> paraList = new List<APIParam>();

            foreach (string s in filePaths)
            {
                paraList.Add(new APIParam("filePath", s));
            }

            paraList.Add(new APIParam("expiration", expiration.ToString()));

            if (!string.IsNullOrEmpty(restrictedIP))
            {
                paraList.Add(new APIParam("restrictedIP", restrictedIP));
            }

            XmlDocument doc = ExecuteCommand(APICommands.GET_DOWNLOAD_LINKS, paraList.ToArray(), accountLogin);

            List<string> downloadNodes = new List<string>();

            XmlNodeList nodeList = doc.SelectNodes("Response/Download");

            foreach (XmlNode x in nodeList)
            {
                XmlNode downloadUri = x.SelectSingleNode("DownloadURL");
                downloadNodes.Add(downloadUri.InnerText);
            }

            return downloadNodes.ToArray();

        }

        /// <summary>
        /// Returns the DownloadURL of the first Download element, or null when the reply has none.
        /// </summary>
        public static string GetOptimalFileDownloadLinks(AccountLogin accountLogin, string filePath, int expiration)
        {
            List<APIParam> paraList = new List<APIParam>();


            paraList.Add(new APIParam("filePath", filePath));
            paraList.Add(new APIParam("expiration", expiration.ToString()));

            XmlDocument doc = ExecuteCommand(APICommands.GET_OPTIMAL_URLS, paraList.ToArray(), accountLogin);

            List<string> downloadNodes = new List<string>();

            XmlNodeList nodeList = doc.SelectNodes("Response/Download");

            foreach (XmlNode x in nodeList)
            {
                XmlNode downloadUri = x.SelectSingleNode("DownloadURL");
                return downloadUri.InnerText;
            }
            return null;

        }

        /// <summary>
        /// Like GetOptimalFileDownloadLinks, but it forwards the consumer IP when one is given and
        /// always sends ipRestricted=false.
        /// </summary>
        public static string GetOptimalFileDownloadLinksLBA(AccountLogin accountLogin, string filePath, int expiration, string ConsumerIP)
        {
            List<APIParam> paraList = new List<APIParam>();


            paraList.Add(new APIParam("filePath", filePath));
            if (!string.IsNullOrEmpty(ConsumerIP))
                paraList.Add(new APIParam("consumerIP", ConsumerIP));
            paraList.Add(new APIParam("expiration", expiration.ToString()));
            paraList.Add(new APIParam("ipRestricted", "false"));//new API ver 2.9.1




            XmlDocument doc = ExecuteCommand(APICommands.GET_OPTIMAL_URLS, paraList.ToArray(), accountLogin);

            List<string> downloadNodes = new List<string>();

            XmlNodeList nodeList = doc.SelectNodes("Response/Download");

            foreach (XmlNode x in nodeList)
            {
                XmlNode downloadUri = x.SelectSingleNode("DownloadURL");
                return downloadUri.InnerText;
            }
            return null;

        }

        internal static UploadNode GetUploadNode(AccountLogin accountLogin, long fileLength)
        {

            APIParam[] parms = new APIParam[] { new APIParam("sizeBytes", fileLength.ToString()) };

            XmlDocument xmlDoc = ExecuteCommand(APICommands.GET_UPLOAD_NODE, parms, accountLogin);

            XmlNode child = xmlDoc.SelectSingleNode("Response/GetUploadNode");


            return new UploadNode(child);

        }

        /// <summary>
        /// When no size is given, 1048576 bytes (1 MiB) is sent as sizeBytes.
        /// </summary>
        public static UploadStorageNode GetStorageNode(AccountLogin accountLogin, long fileLength = 1048576) // default 1024*1024
        {
            APIParam[] parms = new APIParam[1];
            parms[0] = new APIParam("sizeBytes", fileLength.ToString());

            XmlDocument xmlDoc = ExecuteCommand(APICommands.GET_STORAGE_NODE, parms, accountLogin);

            XmlNode child = xmlDoc.SelectSingleNode("Response/GetStorageNode");


            return new UploadStorageNode(child);

        }

        /// <summary>
        /// Get an upload url for a  storage node for to upload a single file
        ///
        /// </summary>
        /// <param name="accountLogin"></param>
        /// <param name="fileLength"></param>
        /// <param name="DstPath"></param>
        /// <returns></returns>
        public static UploadStorageNode GetStorageNodeEx(AccountLogin accountLogin, long fileLength, string DstPath)
        {
            // Always asks the server to allow overwriting an existing file and to leave the link
            // without an IP restriction.
            APIParam[] parms = new APIParam[4];
            parms[0] = new APIParam("sizeBytes", fileLength.ToString());
            parms[1] = new APIParam("fileOverwrite", "true");
            parms[2] = new APIParam("destFolderPath", DstPath);
            parms[3] = new APIParam("ipRestricted", "false");//new api ver 2.9.1

            XmlDocument xmlDoc = ExecuteCommand(APICommands.GET_STORAGE_NODE_EX, parms, accountLogin);

            XmlNode child = xmlDoc.SelectSingleNode("Response/GetStorageNode");

            return new UploadStorageNode(child);

        }

        /// <summary>
        /// Get an upload url for a  storage node for to upload a single file
        ///
        /// </summary>
        /// <param name="accountLogin"></param>
        /// <param name="fileLength"></param>
        /// <param name="DstPath"></param>
        /// <returns></returns>
        public static UploadStorageNode GetStorageNodeLBA(AccountLogin accountLogin, long fileLength, string DstPath, string ConsumerIP)
        {
            // Both branches send the same four parameters. The consumer IP is added as a fifth
            // only when it is non-empty.
            APIParam[] parms = null;
            if (string.IsNullOrEmpty(ConsumerIP))
            {
                parms = new APIParam[4];
                parms[0] = new APIParam("sizeBytes", fileLength.ToString());
                parms[1] = new APIParam("fileOverwrite", "true");
                parms[2] = new APIParam("destFolderPath", DstPath);
                parms[3] = new APIParam("ipRestricted", "false");
            }
            else
            {
                parms = new APIParam[5];
                parms[0] = new APIParam("sizeBytes", fileLength.ToString());
                parms[1] = new APIParam("fileOverwrite", "true");
                parms[2] = new APIParam("destFolderPath", DstPath);
                parms[3] = new APIParam("ipRestricted", "false");
                parms[4] = new APIParam("consumerIP", ConsumerIP);
            }

            XmlDocument xmlDoc = ExecuteCommand(APICommands.GET_STORAGE_NODE_EX, parms, accountLogin);

            XmlNode child = xmlDoc.SelectSingleNode("Response/GetStorageNode");

            return new UploadStorageNode(child);

        }


        /// <summary>
        /// This returns information about a path, given the path.
        /// </summary>
        /// <param name="accountLogin"></param>
        /// <param name="path">the absolute namespace path to retrieve info about</param>
        /// <returns></returns>
        public static BrasavexFileInfo GetPathInfo(AccountLogin accountLogin, string path)
        {
            APIParam[] parms = new APIParam[] { new APIParam("itemPath", path) };

            XmlDocument xmlDoc = ExecuteCommand(APICommands.GET_PATH_INFO, parms, accountLogin);

            XmlNode child = xmlDoc.SelectSingleNode("Response/GetPathInfo");


            return new BrasavexFileInfo(child);

        }

        /// <summary>
        /// A path starting with "//" is returned unchanged. Otherwise it is placed under
        /// //appName/username, with a "/" added only if the path lacks one. For example,
        /// ("app","bob","docs") gives "//app/bob/docs". An empty path throws at path[0].
        /// </summary>
        internal static string MakeAbsolutePath(string appName, string username, string path)
        {

            string rPath;
            if (path.IndexOf("//") == 0)
            {
                rPath = path;
            }
            else
            {
                rPath = "//" + appName + "/" + username + (path[0] == '/' ? "" : "/") + path;
            }

            return rPath;
        }

        /// <summary>
        /// Performs absolute path generation given a root path and a relative path, adding "/" as needed.
        /// </summary>
        /// <param name="pathRoot"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static string MakeAbsolutePath(string pathRoot, string path)
        {
            StringBuilder result = new StringBuilder();

            if (path.IndexOf("//") == 0)
            {
                result.Append(path);
            }
            else
            {
                result.Append(pathRoot);

                if (pathRoot[pathRoot.Length - 1] != '/')
                {
                    result.Append("/");
                }

                if (path[0] == '/')
                {
                    result.Append(path.Substring(1));
                }
                else
                {
                    result.Append(path);
                }

            }

            return result.ToString();
        }

        /// <summary>
        /// Initiates the sideload (urlupload) of a given URL. You can verify the result by performing List Folder 
        /// on the destination folder and look for the result file. You can also verify the result by calling 
        /// GetAccountInfo and check RecentSideloads.
        /// </summary>
        /// <param name="targetUrl">The Full target URL</param>
        /// <param name="destinationPath">The Full destination path within the Vault File Space to hold the sideloaded file 
        /// (remember that this operation cannot generate output folders)</param>
        /// <param name="callbackURL">An optional callback URL, sent only when not empty</param>
        /// 
        internal static void PerformSideload(string targetUrl, string destinationPath, string callbackURL, AccountLogin accountLogin)
        {
            List<APIParam> paraList = new List<APIParam>();

            paraList.Add(new APIParam("targetURL", targetUrl));
            paraList.Add(new APIParam("destFilePath", destinationPath));

            if (!string.IsNullOrEmpty(callbackURL))
            {
                paraList.Add(new APIParam("callbackURL", callbackURL));
            }

            ExecuteCommand(APICommands.SIDELOAD_URL, paraList.ToArray(), accountLogin);
        }
    }
}
