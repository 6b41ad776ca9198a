/*
 * Defines the login method codes and the contract each operating-system host implements for shared
 * code. The contract gives environment details such as OS type, profile root and client version,
 * the backup manager and the local file system, and protection and unprotection of byte arrays. It
 * also opens the named databases and provides hooks for scheduled tasks, counters, tracing,
 * colors, stream hashing, cloud proxy commands and login completion.
 */
using System;
using System.IO;
using user;

namespace PelleNex
{
    /// <summary>
    /// Explicit numbers keep stored or exchanged values stable; unknow is zero, so it is the value
    /// of an unset LoginMethod.
    /// </summary>
    public enum LoginMethod
    {
        unknow = 0,
        ticket = 1,
        token = 2,
        native = 3,
        web = 4,
        second_step = 5,
        second_step_finish = 6,
        send_2fa_code = 7,
    };

    /// <summary>
    /// Interface should implemented by specific operation systems, for example, win or mac
    /// </summary>
    public interface OSEnvInterface
    {
        EnvOSType ClientEnvType { get; }

        string ProfilePathRoot { get; }

        string ClientVersion { get; }

        bool DotNetOnlyClient { get; }

        BackupMgrInterface BackupManager { get; }

        LocalFileSysInterface LocalFileSystem { get; }

        byte[] Protect(byte[] data);

        byte[] Unprotect(byte[] data);

        CSDatabaseInterface GetNamedValueDB();

        CSDatabaseInterface GetFileLockDB();

        /// <summary>
        /// PartNo picks one of several file-system databases, so file-system data can be split
        /// across parts.
        /// </summary>
        CSDatabaseInterface GetFileSysDB(int PartNo);

        CSDatabaseInterface GetSchedulerDB();
        /// <summary>
        /// These per-task databases are opened by TaskId, one set for each scheduled task.
        /// </summary>
        CSDatabaseInterface GetSubTaskDB(string TaskId);
        CSDatabaseInterface GetTaskProcessAuditDB(string TaskId);
        CSDatabaseInterface GetBackupSyncSubTaskDB(string TaskId);

        CSDatabaseInterface GetRecentFilesDB();
        CSDatabaseInterface GetSettingsDB();
        CSDatabaseInterface GetAuditTraceDB();
        CSDatabaseInterface GetUserSettingsDB();

        void AddSTAWorkItem(AsyncWorkItem WItem);

        GSettingRecord GetSettingRecordFromReg(string SettingName);

        void OnScheduleTaskChanged();

        /// <summary>
        /// Counts come back through the ref parameters, and the bool result tells the caller
        /// whether they were filled.
        /// </summary>
        bool GetRunningTaskInfo(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed, ref int Verify);
        /// <summary>
        /// Adds total size, the size being processed and speed to the same counts.
        /// </summary>
        bool GetSTaskInfoEx1(string TaskId, ref int TotalSub, ref int Running, ref int Failed,
            ref int Processed, ref int Verify, ref long TotalSize, ref long Processing, ref int Speed);
        string GetAgentString();

        string BtnColor { get; }
        string IconColor { get; }

        string GetColor(byte a);
        void SetCounter(uint Index, uint Value);
        uint GetCounter(uint Index);
        uint GetTraceLevel();
        string GetStreamHash(Stream s, long TotalSize);

        DirResult LocalListDir(string Path, string filter);
        bool OnLoginDone(LoginResult lr);
        void HandleCloudProxyCmd(string CmdId, string Cmd, string Para);
        /// <summary>
        /// Both time markers come back through out parameters for the given handle id.
        /// </summary>
        void GetTimeMarkerFromHandleId(long handleid, out long MarkTime, out long MarkTimeUnix);
    };
}
