/*
 * Declares a storage worker contract and a chain of extensions. The base interface covers listing,
 * creating, moving, renaming and deleting paths, plus download and upload sessions. Each level
 * lists all its ancestors as bases, although C# already inherits them transitively, so the extra
 * entries change nothing. VelteZoWorkerInterface6 and VelteZoWorkerInterface6x each derive from
 * level 5 separately, so an implementer of one is not an implementer of the other.
 */
namespace user
{
    public interface VelteZoWorkerInterface
    {
        /// <summary>
        /// The marker and smaxKeys parameters are strings, so any paging limit arrives as text and
        /// each implementation parses it.
        /// </summary>
        DirResult Dir(string path, bool folderonly, string marker, string smaxKeys);
        Result MkDir(string path);
        Result RmDir(string path);
        Result DeleteFile(string path);
        Result MoveFile(string File, string newname, bool copyonly);
        Result MoveFolderFiles(string Folder, string newname, bool copyonly);
        Result Rename(string path, string name);

        DownloadResult CreateDownloadSession(string path);
        UploadResult UploadFile(string path, string useragent);

        BasicFileInfo GetBasicFileInfo(string path);
        StoragePluginInfo GetStoragePluginInfo();
    }


    public interface VelteZoWorkerInterface2 : VelteZoWorkerInterface
    {
        Result SetLastModified(string path, System.DateTime d);
    }

    /// <summary>
    /// Adds the folder counterpart of SetLastModified from level 2.
    /// </summary>
    public interface VelteZoWorkerInterface3 : VelteZoWorkerInterface2, VelteZoWorkerInterface
    {
        Result SetFolderLastModified(string path, System.DateTime d);
    }

    /// <summary>
    /// LockFile takes a path, while unlock and refresh take a lock id, so callers must keep that id
    /// to release or refresh a lock.
    /// </summary>
    public interface VelteZoWorkerInterface4 : VelteZoWorkerInterface3, VelteZoWorkerInterface2, VelteZoWorkerInterface
    {
        Result LockFile(string path);
        Result UnlockFile(string lockid);
        Result RefreshFileLock(string lockid);
        Result RenameFileWithLockId(string user, string pwd, string path, string lockid, string newname);
    }

    public interface VelteZoWorkerInterface5 : VelteZoWorkerInterface4, VelteZoWorkerInterface3, VelteZoWorkerInterface2, VelteZoWorkerInterface
    {
        Result SetLastUpdaterId(string path, string Id);
        Result RestoreFolder(string Path, string RestoreTime, bool Recursive);
    }

    public interface VelteZoWorkerInterface6 : VelteZoWorkerInterface5, VelteZoWorkerInterface4, VelteZoWorkerInterface3, VelteZoWorkerInterface2, VelteZoWorkerInterface
    {
        Result CreateSnapshot(string SnapshotName);
        EnumSnapshotResult EnumSnapshots();
        Result DeleteSnapshot(string SnapshotId);
        Result RestoreToSnapshot(string SnapshotId);
    }

    /// <summary>
    /// Returns raw long values instead of a Result, so each implementation decides how to report
    /// failure.
    /// </summary>
    public interface VelteZoWorkerInterface6x: VelteZoWorkerInterface5, VelteZoWorkerInterface4, VelteZoWorkerInterface3, VelteZoWorkerInterface2, VelteZoWorkerInterface
    {
        long CalulateFolderStorageSize(string path);
        long PurgeFolderStorage(string path);
    }
}
