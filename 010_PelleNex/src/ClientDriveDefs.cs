using System.Collections.Generic;
using System.Net;

namespace PelleNex
{
    //handler of one local web server path
    public delegate void HttpRequestHandler(HttpListenerContext context);
    //handler of one command from the cloud command channel
    public delegate void ProxyCommandHandler(string CmdId, string Cmd, string Para);
    //handler of one entry of the server's file change log
    public delegate void FileChangeLogEntryHandler(user.FenraTra gfc, List<FileChangeEntry> changes);

    //subscriber of the cloud drive's file changes
    public interface FileSystemChangeSubscriberInterface
    {
        void OnChanges(List<FileChangeEntry> changes);
    }
    //subscriber of sub task results of the task scheduler
    public interface ITaskHandlerNotificationSubscriber
    {
        void OnSubTaskCompleted(string TaskId, SubTask st);
        void OnSubTaskFailed(string TaskId, SubTask st);
    }
    //receiver of the data of a cloud file as it is downloaded
    public interface CloudFileReaderInterface
    {
        void OnData(long offset, byte[] data, int size);
    }

    //result code of a local web server request
    public enum WebResultCode
    {
        Success,
        Fail
    }
    //type of a changed entry
    public enum ChangeEntryType
    {
        unknown,
        file,
        folder
    }
    //what the cloud did to a folder's files
    public enum CloudChangeAction
    {
        unknown,
        copyfolderfiles,
        movefolderfiles
    }
    //access rights of a cloud file, the same bits as user.FileItemPermFlag
    [System.Flags]
    public enum AccessRight : uint
    {
        GLAD_PERM_NONE = 0x0000,
        GLAD_PERM_READ = 0x0008,
        GLAD_PERM_WRITE = 0x0010,
        GLAD_PERM_DELETE = 0x0020,
        GLAD_PERM_LIST = 0x0040
    }
    //lock state of a cloud file
    public enum CloudFileLockStatus
    {
        unknown,
        locked,
        failed_to_lock,
        lock_lost
    }
    //state of an attached folder
    public enum AttachedFolderStatus
    {
        init_sync_scan,
        init_sync_scan_failed,
        on_demand_sync
    }
    //sync state of a cloud file
    public enum CloudFileSyncStatus
    {
        unknow,
        syncing,
        finished
    }
    //local cache state of a cloud file
    public enum CacheState
    {
        NOCACHE,
        CACHED,
        LOADING,
        PARTIAL
    }
    //where a folder listing comes from
    public enum ListDirOptions
    {
        ondemand_sync,
        always_sync_from_cloud,
        always_from_cloud,
        local_only
    }
}
