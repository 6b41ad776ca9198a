using System;
using System.Globalization;
using System.Xml;

namespace GartaZo
{
    /// <summary>
    /// Size, ETag and last change time of one file or folder, read from a GetPathInfo reply.
    /// </summary>
    public class BrasavexFileInfo
    {
        private long size;
        private string etag;
        private DateTime lastModify;

        public long Size { get { return size; } }
        public string Etag { get { return etag; } }
        public DateTime LastModify { get { return lastModify; } }

        internal BrasavexFileInfo(XmlNode node)
        {
            size = long.Parse(node.SelectSingleNode("Size").InnerText);
            etag = node.SelectSingleNode("Etag").InnerText;
            lastModify = DateTime.Parse(node.SelectSingleNode("LastModify").InnerText, CultureInfo.InvariantCulture);
        }
    }
}
