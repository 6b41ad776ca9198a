/*
 * Holds one file change as a plain data record: the action, the path, an entry type, an optional
 * previous path, a cloud action and a change id. The three constructors differ only in which of
 * these values they take. Each sets ChangeFromCloud to false and sets CloudAction to unknown
 * unless a cloud action is passed.
 */
using System;
using SMBLibrary;
using FileChangeAction = SMBLibrary.FileAction;


namespace PelleNex
{
    /// <summary>
    /// One change of a file or folder, as passed to change subscribers
    /// </summary>
    public class FileChangeEntry
    {
        public FileChangeAction Action { get; set; }

        public string FullPath { get; set; }

        public ChangeEntryType Type { get; set; }

        public string OldPath { get; set; }

        public CloudChangeAction CloudAction { get; set; }

        public long ChangeId { get; set; }

        public bool ChangeFromCloud { get; set; }

        //change id holds the ticks of the change
        public DateTime ChangeTime
        {
            get
            {
                DateTime dt = new DateTime(ChangeId);
                // new DateTime(ticks) has an unspecified Kind, which ToUniversalTime treats as
                // local time before ToLocalTime converts it back, so the result is marked as
                // local.
                return dt.ToUniversalTime().ToLocalTime();
            }
        }


        public FileChangeEntry(FileChangeAction action, string fullPath, ChangeEntryType type, long changeId = 0)
        {
            Action = action;
            FullPath = fullPath;
            Type = type;
            ChangeId = changeId;
            CloudAction = CloudChangeAction.unknown;
            ChangeFromCloud = false;
        }


        public FileChangeEntry(FileChangeAction action, string fullPath, ChangeEntryType type, string oldPath, long changeId = 0)
        {
            Action = action;
            FullPath = fullPath;
            Type = type;
            OldPath = oldPath;
            ChangeId = changeId;
            CloudAction = CloudChangeAction.unknown;
            ChangeFromCloud = false;
        }


        public FileChangeEntry(FileChangeAction action, string fullPath, ChangeEntryType type, string oldPath, CloudChangeAction cloudAction, long changeId)
        {
            Action = action;
            FullPath = fullPath;
            Type = type;
            OldPath = oldPath;
            CloudAction = cloudAction;
            ChangeId = changeId;
            ChangeFromCloud = false;
        }
    }
}
