using System.Xml;

namespace GartaZo
{
    /// <summary>
    /// Parses the file-specific size on top of the shared item fields that the base constructor
    /// reads first.
    /// </summary>
    internal class FSFileAttributes : FSItemAttributes
    {
        private long sizeBytes;

        public long SizeBytes { get { return sizeBytes; } }

        internal FSFileAttributes(XmlNode node)
            : base(node)
        {
            // The size is read as a long so that files beyond the int range still fit.
            sizeBytes = long.Parse(node.SelectSingleNode("SizeBytes").InnerText);
        }
    }

    internal class FSFolderAttributes : FSItemAttributes
    {
        private int folderCount;
        private int fileCount;

        public int FolderCount { get { return folderCount; } }
        public int FileCount { get { return fileCount; } }

        internal FSFolderAttributes(XmlNode node)
            : base(node)
        {
            // Folder and file counts are parsed as int, so a count outside the int range throws
            // OverflowException.
            folderCount = int.Parse(node.SelectSingleNode("FolderCount").InnerText);
            fileCount = int.Parse(node.SelectSingleNode("FileCount").InnerText);
        }
    }
}
