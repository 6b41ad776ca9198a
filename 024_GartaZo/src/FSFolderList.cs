using System.Collections.Generic;
using System.Xml;

namespace GartaZo
{
    /// <summary>
    /// One page of a ListFolder reply: the subfolder and file entries with their page and total
    /// counts.
    /// </summary>
    internal class FSFolderList
    {
        private List<FSFolderAttributes> folder = new List<FSFolderAttributes>();
        private List<FSFileAttributes> file = new List<FSFileAttributes>();
        private int totalFolderCount;
        private int totalFileCount;
        private int pageFolderCount;
        private int pageFileCount;

        public FSFolderAttributes[] Folder { get { return folder.ToArray(); } }
        public FSFileAttributes[] File { get { return file.ToArray(); } }
        public int TotalFolderCount { get { return totalFolderCount; } }
        public int TotalFileCount { get { return totalFileCount; } }
        public int PageFolderCount { get { return pageFolderCount; } }
        public int PageFileCount { get { return pageFileCount; } }

        internal FSFolderList(XmlDocument xmlDoc)
        {
            XmlNode list = xmlDoc.SelectSingleNode("Response/ListFolder");
            totalFolderCount = int.Parse(list.SelectSingleNode("TotalFolderCount").InnerText);
            totalFileCount = int.Parse(list.SelectSingleNode("TotalFileCount").InnerText);
            pageFolderCount = int.Parse(list.SelectSingleNode("PageFolderCount").InnerText);
            pageFileCount = int.Parse(list.SelectSingleNode("PageFileCount").InnerText);

            foreach (XmlNode node in list.SelectNodes("Folder"))
            {
                folder.Add(new FSFolderAttributes(node));
            }
            foreach (XmlNode node in list.SelectNodes("File"))
            {
                file.Add(new FSFileAttributes(node));
            }
        }
    }
}
