using System;
using System.Globalization;
using System.Xml;

namespace GartaZo
{
    /// <summary>
    /// Fields shared by the file and folder entries of a ListFolder reply, as ItemBase and Folder
    /// read them; LastModified, MD5 and MetaData are optional in the reply and stay null
    /// when missing.
    /// </summary>
    public class FSItemAttributes
    {
        private string name;
        private string path;
        private DateTime createdDate;
        private string lastModified;
        private string md5;
        private string metaData;

        public string Name { get { return name; } }
        public string Path { get { return path; } }
        public DateTime CreatedDate { get { return createdDate; } }
        public string LastModified { get { return lastModified; } }
        public string MD5 { get { return md5; } }
        public string MetaData { get { return metaData; } }

        internal FSItemAttributes(XmlNode node)
        {
            name = node.SelectSingleNode("Name").InnerText;
            path = node.SelectSingleNode("Path").InnerText;
            createdDate = DateTime.Parse(node.SelectSingleNode("CreatedDate").InnerText, CultureInfo.InvariantCulture);
            lastModified = OptionalText(node, "LastModified");
            md5 = OptionalText(node, "MD5");
            metaData = OptionalText(node, "MetaData");
        }

        /// <summary>
        /// Describes the listed folder itself, which the reply does not carry as an entry.
        /// </summary>
        internal FSItemAttributes(string name, string path)
        {
            this.name = name;
            this.path = path;
        }

        private static string OptionalText(XmlNode node, string name)
        {
            XmlNode child = node.SelectSingleNode(name);
            return child == null ? null : child.InnerText;
        }
    }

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
