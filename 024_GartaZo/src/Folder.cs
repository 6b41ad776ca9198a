using System;
using System.Collections.Generic;
using System.Xml;

namespace GartaZo
{
    /// <summary>
    /// Abstracts away a folder on the Brasavex Cloud Storage Network. 
    /// </summary>
    public class Folder : ItemBase
    {
        /// <summary>
        /// This is a convenient way to access the root folder, "/" of the logical system.
        /// </summary>
        public static readonly string ROOT_PATH = "/";

        /// <summary>
        /// -1 means the count has not yet come from the server.
        /// </summary>
        int pageFileCount = -1;
        int pageFolderCount = -1;
        int totalFileCount = -1;
        int totalFolderCount = -1;
        List<Folder> folders;
        List<File> files;
        bool wereChildrenLoaded = false;

        /// <summary>
        /// This property provides access to all the files in the current folder.
        /// </summary>
        public List<File> Files
        { 
            get 
            {
                if (!wereChildrenLoaded)
                {
                    throw new SDKException("The children were not loaded.");
                }
                return files; 
            } 
        }

        /// <summary>
        /// This property provides access to all the subfolders in the current folder.
        /// </summary>
        public List<Folder> Folders
        {
            get
            {
                if (!wereChildrenLoaded)
                {
                    throw new SDKException("The children were not loaded.");
                }
                return folders;
            }
        }

        /// <summary>
        /// This property returns the number of files in the current page being returned by Folder Children retrieval functions--GetFolderList, LoadChildren, GetFiles, or ListFiles.
        /// </summary>
        public int PageFileCount { get { return pageFileCount; } }

        /// <summary>
        /// This property returns the number of subfolders in the current page being returned by Folder Children retrieval functions--GetFolderList, LoadChildren, GetFiles, or ListFiles.
        /// </summary>
        public int PageFolderCount { get { return pageFolderCount; } }

        /// <summary>
        /// This property returns the total count of files accessible in the current page being returned by Folder Children retrieval functions--GetFolderList, LoadChildren, GetFiles, or ListFiles.
        /// </summary>
        public int TotalFileCount { get { return totalFileCount; } }

        /// <summary>
        /// This property returns the total count of folders accessible in the current page being returned by Folder Children retrieval functions--GetFolderList, LoadChildren, GetFiles, or ListFiles.
        /// </summary>
        public int TotalFolderCount { get { return totalFolderCount; } }

        /// <summary>
        /// Built from a full listing, so the children are present and Files and Folders can be read
        /// at once.
        /// </summary>
        internal Folder(AccountLogin accountLogin, FSFolderList folderList, FSItemAttributes attributes)
            : base(accountLogin, attributes)
        {
            this.pageFileCount = folderList.PageFileCount;
            this.pageFolderCount = folderList.PageFolderCount;
            this.totalFileCount = folderList.TotalFileCount;
            this.totalFolderCount = folderList.TotalFolderCount;
            this.folders = new List<Folder>();
            this.files = new List<File>();

            foreach (FSFolderAttributes folderAttr in folderList.Folder)
            {
                this.folders.Add(new Folder(accountLogin, folderAttr));
            }
            foreach (FSFileAttributes fileAttr in folderList.File)
            {
                this.files.Add(new File(accountLogin, fileAttr));
            }

            wereChildrenLoaded = true;
        }

        /// <summary>
        /// Built from a listing entry: totals are known but the children are not.
        /// wereChildrenLoaded stays false and the page counts stay -1.
        /// </summary>
        internal Folder(AccountLogin accountLogin, FSFolderAttributes folder)
            : base(accountLogin, folder)
        {
            this.totalFileCount = folder.FileCount;
            this.totalFolderCount = folder.FolderCount;

            this.folders = new List<Folder>();
            this.files = new List<File>();
        }

        internal Folder(AccountLogin accountLogin, string pathRoot, SearchItem searchItem)
            : base(accountLogin, pathRoot, searchItem)
        {
            // The lists must exist before LoadChildren, which clears them first.
            this.folders = new List<Folder>();
            this.files = new List<File>();
            // A one-item page is requested only so that TotalFileCount and TotalFolderCount are
            // filled in from the server.
            LoadChildren(1, 1, FolderSortCode.Name, false);

            // That page is then discarded and the flag reset, so Files and Folders throw until the
            // caller runs LoadChildren.
            this.folders = new List<Folder>();
            this.files = new List<File>();
            this.pageFileCount = -1;
            this.pageFolderCount = -1;

            wereChildrenLoaded = false;
        }

        internal static Folder ListFolder(AccountLogin accountLogin, string path, int pageNumber, int pageSize, FolderSortCode folderSortCode, bool shouldSortDescending)
        {
            Folder rootFolder = null;
            FSFolderList folderList = GetFolderList(accountLogin, path, pageNumber, pageSize, folderSortCode, shouldSortDescending);
            string folderInName = string.Empty;
            string pathWithoutSlash = string.Empty;

            // One trailing slash is dropped before the name is taken, and the name keeps its
            // leading slash: "/docs/photos/" gives "/photos", the root "/" gives "/". The path
            // must be non-empty and contain a slash, or the indexing throws.
            if (path.Length > 1 && path[path.Length - 1] == '/')
            {
                pathWithoutSlash = path.Substring(0, path.Length - 1);
            }
            else
            {
                pathWithoutSlash = path;
            }
            int lastSlashIndex = pathWithoutSlash.LastIndexOf("/");
            folderInName = pathWithoutSlash.Substring(lastSlashIndex);

            FSItemAttributes itemAttr = new FSItemAttributes(folderInName, path);
                       
            //create a folder object passing the folderList and the folderInName
            if (folderList != null)
            {
                rootFolder = new Folder(accountLogin, folderList, itemAttr);
            }

            return rootFolder;
        }

        private static FSFolderList GetFolderList(AccountLogin accountLogin, string path, int pageNumber, int pageSize, FolderSortCode folderSortCode, bool shouldSortDescending)
        {
            // sortCode is sent as the enum member name and sortDescending as "True" or "False".
            APIParam[] parms = new APIParam[] { new APIParam("folderPath", path),
                                                new APIParam("pageNumber", pageNumber.ToString()),
                                                new APIParam("pageSize", pageSize.ToString()),
                                                new APIParam("sortCode", folderSortCode.ToString()),
                                                new APIParam("sortDescending", shouldSortDescending.ToString())};

            XmlDocument xmlDoc = Transport.ExecuteCommand(APICommands.LIST_FOLDER, parms, accountLogin);

            return new FSFolderList(xmlDoc);
        }

        /// <summary>
        /// Load the folders and files located in the current folder.
        /// </summary>
        /// <param name="pageNumber">Page of results to return.</param>
        /// <param name="pageSize">
        /// Number of objects to return in each page. 
        /// Values: 0,10-200, 
        /// Value must be between 10 and 200 inclusively.  Or 0, in which case there is no maximum.
        /// </param>
        /// <param name="folderSortCode">The sorting to do on the results.</param>
        /// <param name="shouldSortDescending">Specifies if the sorting will be ascending or descending.</param>
        public void LoadChildren(int pageNumber, int pageSize, FolderSortCode folderSortCode, bool shouldSortDescending)
        {
            // The lists are cleared before the request. If GetFolderList throws, they are left
            // empty while wereChildrenLoaded keeps its earlier value.
            folders.Clear();
            files.Clear();

            FSFolderList folderList = GetFolderList(accountLogin, this.Path, pageNumber, pageSize, folderSortCode, shouldSortDescending);
            
            pageFileCount = folderList.PageFileCount;
            pageFolderCount = folderList.PageFolderCount;
            totalFileCount = folderList.TotalFileCount;
            totalFolderCount = folderList.TotalFolderCount;
            foreach (FSFolderAttributes folderAttr in folderList.Folder)
            {
                this.folders.Add(new Folder(accountLogin, folderAttr));
            }
            foreach (FSFileAttributes fileAttr in folderList.File)
            {
                this.files.Add(new File(accountLogin, fileAttr));
            }

            wereChildrenLoaded = true;
        }
        
        /// <summary>
        /// Create folders in the network.
        /// </summary>
        /// <param name="newFolderNames">The names of the new folders.</param>
        public void CreateFolders(string[] newFolderNames)
        {
            List<APIParam> parms = new List<APIParam>();
            foreach (string folderName in newFolderNames)
            {
                // Names are joined to pathRoot, not to this folder's path. With pathRoot "/", the
                // name "reports" becomes "/reports". All folders go in one request.
                string folderPath = pathRoot + folderName;
                parms.Add(new APIParam("folderPath", folderPath));
            }

            Transport.ExecuteCommand(APICommands.CREATE_FOLDERS, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Copies folders into the current folder.
        /// </summary>
        /// <param name="foldersToCopy">A list of folders to copy into the current folder.</param>
        public void CopyFolders(List<Folder> foldersToCopy)
        {
            List<APIParam> parms = new List<APIParam>();
            // The destination comes first, then one srcFolderPath per folder. An empty list sends
            // only the destination.
            parms.Add(new APIParam("destFolderPath", path));
            foreach (Folder folderToMove in foldersToCopy)
            {
                parms.Add(new APIParam("srcFolderPath", folderToMove.Path));
            }

            Transport.ExecuteCommand(APICommands.COPY_FOLDERS, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Moves folders into the current folder.
        /// </summary>
        /// <param name="foldersToMove">A list of folders to move into the current folder.</param>
        public void MoveFolders(List<Folder> foldersToMove)
        {
            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("destFolderPath", path));
            foreach (Folder folderToMove in foldersToMove)
            {
                parms.Add(new APIParam("srcFolderPath", folderToMove.Path));
            }

            Transport.ExecuteCommand(APICommands.MOVE_FOLDERS, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Copies files into the current folder.
        /// </summary>
        /// <param name="filesToCopy">A list of files to copy into the current folder.</param>
        public void CopyFiles(List<File> filesToCopy)
        {
            List<APIParam> parms = new List<APIParam>();
            // The destination comes first, then one srcFilePath per file. An empty list sends only
            // the destination.
            parms.Add(new APIParam("destFolderPath", path));
            foreach (File fileToMove in filesToCopy)
            {
                parms.Add(new APIParam("srcFilePath", fileToMove.Path));
            }

            Transport.ExecuteCommand(APICommands.COPY_FILES, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Moves files into the current folder.
        /// </summary>
        /// <param name="filesToMove">A list of files to move into the current folder.</param>
        public void MoveFiles(List<File> filesToMove)
        {
            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("destFolderPath", path));
            foreach (File fileToMove in filesToMove)
            {
                parms.Add(new APIParam("srcFilePath", fileToMove.Path));
            }

            Transport.ExecuteCommand(APICommands.MOVE_FILES, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Rename the current folder.
        /// </summary>
        /// <param name="newName">The new name of the folder.</param>
        public void Rename(string newName)
        {
            APIParam[] parms = new APIParam[] { new APIParam("folderPath", path),
                                                new APIParam("newFolderName", newName)};

            Transport.ExecuteCommand(APICommands.RENAME_FOLDER, parms, accountLogin);

            // Everything up to and including the last slash is kept and the new name appended, so
            // "/docs/old" becomes "/docs/new". This runs only after the server call returns.
            int lastSlashIndex = Path.LastIndexOf('/');
            path = Path.Substring(0, lastSlashIndex + 1);
            path += newName;
            this.name = newName;
        }

        /// <summary>
        /// Sideload a URL to a folder. This function tells the network to hit the passed in URL and store the result as a file in the current folder.  The resulting file will be named to the name part of the passed in URL.
        /// </summary>
        /// <param name="targetUrl">The URL to hit and store.</param>
        public void SideloadUrl(string targetUrl)
        {
            // The name keeps its leading slash, so a URL ending in "/a/pic.jpg" gives "/pic.jpg".
            // For a folder at "/docs" that makes "/docs/pic.jpg". A URL with no slash throws.
            string newFileName = targetUrl.Substring(targetUrl.LastIndexOf('/'));
            string destination = this.path + newFileName;

            Utilities.PerformSideload(targetUrl, destination, null, accountLogin);
        }

        /// <summary>
        /// Sideload a URL to a folder. This function tells the network to hit the passed in URL and store the result as a file in the current folder.  The file created, will be the exact file name specified and a callback URL will be called when the operation is completed.
        /// </summary>
        /// <param name="targetUrl">The URL to hit and store.</param>
        /// <param name="newFileName">The name the file will be called after it has been created.</param>
        /// <param name="callbackURL">A URL that the network will call when the operation is completed.</param>
        public void SideloadUrl(string targetUrl, string newFileName, string callbackURL)
        {
            // The slash is added here because newFileName is a bare name.
            string destination = this.path + "/" + newFileName;

            Utilities.PerformSideload(targetUrl, destination, callbackURL, accountLogin);
        }
    }
}
