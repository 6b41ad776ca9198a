using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace GartaZo
{
    /// <summary>
    /// One hit of a search reply; ItemPath is relative to the account's root.
    /// </summary>
    internal class SearchItem
    {
        private string itemPath;
        private string itemName;
        private DateTime createdDate;
        private long sizeBytes;

        public string ItemPath { get { return itemPath; } }
        public string ItemName { get { return itemName; } }
        public DateTime CreatedDate { get { return createdDate; } }
        public long SizeBytes { get { return sizeBytes; } }

        internal SearchItem(XmlNode node)
        {
            itemPath = node.SelectSingleNode("ItemPath").InnerText;
            itemName = node.SelectSingleNode("ItemName").InnerText;
            createdDate = DateTime.Parse(node.SelectSingleNode("CreatedDate").InnerText, CultureInfo.InvariantCulture);
            sizeBytes = long.Parse(node.SelectSingleNode("SizeBytes").InnerText);
        }

        internal SearchItem(WSIMFS.SearchItem item)
        {
            itemPath = item.ItemPath;
            itemName = item.ItemName;
            createdDate = item.CreatedDate;
            sizeBytes = item.SizeBytes;
        }
    }

    /// <summary>
    /// The files and folders a search found, each placed under pathRoot ("//app/user/").
    /// </summary>
    public class SearchResults
    {
        private List<File> files = new List<File>();
        private List<Folder> folders = new List<Folder>();

        public List<File> Files { get { return files; } }
        public List<Folder> Folders { get { return folders; } }

        internal SearchResults(AccountLogin accountLogin, string pathRoot, XmlNode searchResults)
        {
            foreach (XmlNode node in searchResults.SelectNodes("File"))
            {
                files.Add(new File(accountLogin, pathRoot, new SearchItem(node)));
            }
            foreach (XmlNode node in searchResults.SelectNodes("Folder"))
            {
                folders.Add(new Folder(accountLogin, pathRoot, new SearchItem(node)));
            }
        }

        /// <summary>
        /// The same from the SOAP search's reply (Session.SearchFileSystem), whose lists are null
        /// when it found none.
        /// </summary>
        internal SearchResults(AccountLogin accountLogin, string pathRoot, WSIMFS.SearchResults searchResults)
        {
            foreach (WSIMFS.SearchItem item in searchResults.File ?? new WSIMFS.SearchItem[0])
            {
                files.Add(new File(accountLogin, pathRoot, new SearchItem(item)));
            }
            foreach (WSIMFS.SearchItem item in searchResults.Folder ?? new WSIMFS.SearchItem[0])
            {
                folders.Add(new Folder(accountLogin, pathRoot, new SearchItem(item)));
            }
        }
    }
}
