/*
 * Two plain data types for cloud files. FileLock records who or what holds a lock on a file and
 * for how long. CloudPath splits a slash-separated path into its container, final name and
 * extension.
 */
using System;


namespace PelleNex
{
    public class FileLock
    {
        public string FileUri { get; set; }
        
        //used for direct access
        public string FileNameOnly { get; set; }
        public string FileExt { get; set; }

        public int LockMode { get; set;}
        public string LockProcess { get;set;}
        public string LockUserName { get; set; }

        public long ProcessId; 

        public int LockedMinutesAgo { get; set; }

        public FileLock()
        {}
    }

    public class CloudPath
    {
        public string Container { get; set; }
        public string RelName { get; set; }
        public string FullPath { get; set; }
        public string Ext { get; set; }

        /// <summary>
        /// Adds a trailing slash for joining names: "/docs" becomes "/docs/", while the root and
        /// null or empty values are returned as they are.
        /// </summary>
        public string ContainerWithEndSlash
        {
            get
            {
                if (string.IsNullOrEmpty(Container) || Container == "/")
                    return Container;

                if (Container.EndsWith("/") == false)
                    return Container + "/";

                return Container;
            }
        }

        /// <summary>
        /// Splits at the last '/': "/docs/a.txt" gives Container "/docs", RelName "a.txt" and Ext
        /// ".txt". A name at the root, with or without a leading slash, gets Container "/". Ext
        /// keeps the dot and is null when the name has none, and "/docs/" gives RelName "" and Ext
        /// null. FullPath keeps the input as given, even null.
        /// </summary>
        public CloudPath(string Uri)
        {
            FullPath = Uri;

            if (string.IsNullOrEmpty(Uri) || Uri == "/")
            {
                Container = "/";
                RelName = "";
                Ext = null;
                return;
            }

            int index = Uri.LastIndexOf('/');

            if (index < 0)
            {
                Container = "/";
                RelName = Uri;
                Ext = RelName.LastIndexOf('.') == -1 ? null : RelName.Substring(RelName.LastIndexOf('.'));
                return;
            }

            if (index == 0)
            {
                Container = "/";
                RelName = Uri.Substring(1);
                Ext = RelName.LastIndexOf('.') == -1 ? null : RelName.Substring(RelName.LastIndexOf('.'));
                return;
            }

            Container = Uri.Substring(0, index);
            RelName = Uri.Substring(index + 1);

            index = RelName.LastIndexOf('.');
            if (index == -1)
            {
                Ext = null;
                return;
            }

            Ext = RelName.Substring(index);
            return;
        }

        /// <summary>
        /// Both helpers parse the whole path through a temporary CloudPath and return one part of
        /// it.
        /// </summary>
        public static string GetContainer(string Uri)
        {
            CloudPath cpath = new CloudPath(Uri);
            return cpath.Container;

        }

        public static string GetRelName(string Uri)
        {
            CloudPath cpath = new CloudPath(Uri);
            return cpath.RelName;
        }

    }

}
