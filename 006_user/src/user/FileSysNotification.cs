/*
 * Describes one file-system event (its kind, target, description, file list and the user and host
 * it came from) as public fields, and exposes each field again through an M-prefixed property with
 * a DataMember order from 0 to 8. Each property only reads or writes its field, so setting either
 * name changes the same value.
 */
using System;
using System.Runtime.Serialization;

namespace user
{
    /// <summary>
    /// The members take the numeric values 0 through 8 in the order declared, so inserting a member
    /// anywhere but the end shifts the value of every member after it.
    /// </summary>
    public enum FileSysOperationType { Move, Rename, Delete, PutDir, PutFile, Created, Changed, Error, MoveToDelete };

    public class FileSysNotification
    {
        public string OrigUserId = "unknown";
        public Guid OrigUserGuid;
        public string OrigHostId;
        /// <summary>
        /// TimeStamp and Index each call DateTime.Now on their own at construction, so the two can
        /// differ by a few ticks.
        /// </summary>
        public DateTime TimeStamp = DateTime.Now;
        public FileSysOperationType OpType;
        public string Target = "";
        public string Desc = "";
        /// <summary>
        /// ToFileTime counts 100-nanosecond intervals since 1601 UTC, so an event built later gets
        /// a larger default Index.
        /// </summary>
        public long Index = DateTime.Now.ToFileTime();
        public string FileList = "";

        [DataMemberAttribute(Order = 0)]
        public string MOrigUserId
        {
            get
            {
                return OrigUserId;
            }
            set
            {
                OrigUserId = value;
            }
        }

        [DataMemberAttribute(Order = 1)]
        public string MTimeStamp
        {
            // This property has only a getter, and it sends the time as text from
            // DateTime.ToString, so the format follows the current culture of the machine that
            // serializes it.
            get
            {
                return TimeStamp.ToString();
            }
        }

        [DataMemberAttribute(Order = 2)]
        public FileSysOperationType MOpType
        {
            get
            {
                return OpType;
            }
            set
            {
                OpType = value;
            }
        }

        [DataMemberAttribute(Order = 3)]
        public string MTarget
        {
            get
            {
                return Target;
            }
            set
            {
                Target = value;
            }
        }

        [DataMemberAttribute(Order = 4)]
        public string MDesc
        {
            get
            {
                return Desc;
            }
            set
            {
                Desc = value;
            }
        }

        [DataMemberAttribute(Order = 5)]
        public Guid MOrigUserGuid
        {
            get
            {
                return OrigUserGuid;
            }
            set
            {
                OrigUserGuid = value;
            }
        }

        [DataMemberAttribute(Order = 6)]
        public long MIndex
        {
            get
            {
                return Index;
            }
            set
            {
                Index = value;
            }
        }

        [DataMemberAttribute(Order = 7)]
        public string MOrigHostId
        {
            get
            {
                return OrigHostId;
            }
            set
            {
                OrigHostId = value;
            }
        }

        [DataMemberAttribute(Order = 8)]
        public string MFileList
        {
            get
            {
                return FileList;
            }
            set
            {
                FileList = value;
            }
        }
    }
}
