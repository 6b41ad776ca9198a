/*
 * Declares the local file-system operations the rest of the program reaches through one contract.
 * These cover listing folders, checking whether files and folders exist and whether a folder can
 * be accessed, and opening write or read-write streams. They also cover renaming, moving, copying
 * and deleting items, granting write access, and finding open files. Implementations also supply
 * the desktop and download folder locations and the path separator, so callers can build paths
 * without hard-coding them.
 */
using System.Collections.Generic;

namespace PelleNex
{
    public interface LocalFileSysInterface
    {
        public string DesktopFolder { get; }
        public string DownloadFolder { get; }
        public string PathSeperator { get; }

        public user.DirResult LocalListDir(string DirPath, string filter);
        public void EnsureLocalDirExists(string DirPath, bool CheckParent);
        public bool HasFolderAccess(string FolderPath);
        public System.IO.FileStream GetLocalFileWriteStream(string FilePath);
        public bool FileExists(string FilePath);
        public bool FolderExists(string FilePath);
        public bool RenameFile(string OldFile, string NewFile);
        public bool MoveFile(string OldFile, string NewFile);
        public bool CopyFile(string OldFile, string NewFile, bool Overwrite);
        public System.IO.FileStream GetLocalFileReadWriteStream(string FilePath);
        public void DeleteFile(string FilePath);
        public void DeleteFolder(string FilePath);
        public void GrantWriteAccess(string ItemPath);
        public void GrantWriteFolderAccess(string ItemPath);
        public DriveOpenFile GetOpenFile(string FilePath, long Marker);
        public List<DriveOpenFile> GetAllOpenFiles();
    }
}
