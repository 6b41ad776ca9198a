/*
 * Holds the data-contract result types that the user code's replies map onto: poll status,
 * permissions, node command requests and responses, pricing, search hits, directory listings,
 * plugin capabilities, update checks, file metadata and device records. Most of them derive from
 * Result. The DataContract and DataMember attributes make serialization opt-in, so only marked
 * properties are written, and plain fields such as timestamps, wait handles and linked responses
 * stay local. DirResult and UpdateCheckResult can also fill themselves from an already parsed
 * Dictionary<String, Object> by overriding FromJson. Each override calls the base version first
 * and then copies every key that is present.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.IO;
using System.Threading;

using System.Management.Automation;
using System.Web;
using System.Web.Script.Serialization;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace user
{
    /// <summary>
    /// Poll reply; serializers of the DataContract family write lower Order first and break ties by
    /// member name, so PollingInterval comes before SelfChanges (both 6) and NSEndPoint before
    /// PortalEndPoint (both 7).
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class SysPollResult : Result
    {
        [DataMemberAttribute(Order = 0)]
        public long Quota
        {
            get { return quota; }
            set { quota = value; }
        }
        [DataMemberAttribute(Order = 1)]
        public long Used
        {
            get { return used; }
            set { used = value; }
        }
        [DataMemberAttribute(Order = 2)]
        public long ChangeVer
        {
            get { return changever; }
            set { changever = value; }
        }

        [DataMemberAttribute(Order = 3)]
        public long DChangeVer
        {
            get { return dchangever; }
            set { dchangever = value; }
        }
        [DataMemberAttribute(Order = 4)]
        public List<FolderAcls> Permissions
        {
            get { return facls; }
            set { facls = value; }
        }
        [DataMemberAttribute(Order = 5)]
        public List<FileSysNotification> Changes
        {
            get { return changes; }
            set { changes = value; }
        }

        [DataMemberAttribute(Order = 6)]
        public long PollingInterval
        {
            get { return pollinterval; }
            set { pollinterval = value; }
        }

        [DataMemberAttribute(Order = 6)]
        public List<FileSysNotification> SelfChanges
        {
            get { return selfchanges; }
            set { selfchanges = value; }
        }

        [DataMemberAttribute(Order = 7)]
        public string NSEndPoint { get { return nsendpoint; } set { nsendpoint = value; } }
        [DataMemberAttribute(Order = 7)]
        public string PortalEndPoint { get { return portalendpoint; } set { portalendpoint = value; } }
        [DataMemberAttribute(Order = 8)]
        public List<FenraTra> FileChanges
        {
            get { return _changes; }
            set { _changes = value; }
        }

        /// <summary>
        /// These initializers run only for objects built with new; DataContract deserializers
        /// create instances without running field initializers, so an omitted member comes back as
        /// the type default instead.
        /// </summary>
        private long quota = 0;
        private long used = 0;
        private long changever = 0;
        private long dchangever = 0;
        private List<FolderAcls> facls = null;
        private List<FileSysNotification> changes = null;
        private List<FileSysNotification> selfchanges = null;
        /// <summary>
        /// Default polling interval is 10 * 1000 = 10000 for a new instance; after contract
        /// deserialization of a payload without PollingInterval it is 0, not 10000.
        /// </summary>
        private long pollinterval = 10 * 1000;
        private string nsendpoint = "";
        private string portalendpoint = "";
        /// <summary>
        /// Has no access modifier, so it is private; it backs FileChanges, which at Order 8 is
        /// written last.
        /// </summary>
        List<FenraTra> _changes = null;
    }

    /// <summary>
    /// Permission reply carrying a flag word plus the same two change counters that SysPollResult
    /// and DirResult carry.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class PermResult : Result
    {
        [DataMemberAttribute(Order = 1)]
        public uint Perm
        {
            get { return perm; }
            set { perm = value; }
        }
        [DataMemberAttribute(Order = 2)]
        public long ChangeVer
        {
            get { return changever; }
            set { changever = value; }
        }
        [DataMemberAttribute(Order = 3)]
        public long DChangeVer
        {
            get { return dchangever; }
            set { dchangever = value; }
        }

        /// <summary>
        /// Perm starts as the four flags OR-ed together; a payload value replaces the whole word
        /// rather than being combined with these defaults.
        /// </summary>
        private uint perm = (FileItemPermFlag.GLAD_PERM_READ | FileItemPermFlag.GLAD_PERM_WRITE | FileItemPermFlag.GLAD_PERM_DELETE | FileItemPermFlag.GLAD_PERM_LIST);
        private long changever = 0;
        private long dchangever = 0;
    }

    /// <summary>
    /// Reply to a node command; CmdId is carried alongside the result text and sync status.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class NodeResponseResult : Result
    {
        [DataMemberAttribute(Order = 0)]
        public string CmdResult
        {
            get { return _Result; }
            set { _Result = value; }
        }
        [DataMemberAttribute(Order = 1)]
        public string CmdId
        {
            get { return _CmdId; }
            set { _CmdId = value; }
        }
        [DataMemberAttribute(Order = 2)]
        public string SyncStatus
        {
            get { return _SyncStatus; }
            set { _SyncStatus = value; }
        }

        /// <summary>
        /// Public but not a DataMember, so it is never serialized; DateTime.Now records local time
        /// when the object is constructed, and a deserialized instance holds default(DateTime)
        /// because initializers are skipped.
        /// </summary>
        public DateTime m_CreateTime = DateTime.Now;
        private string _Result;
        private string _CmdId;
        private string _SyncStatus;
    }
    /// <summary>
    /// Command sent to a node; only Cmd, Para and CmdId are data members, while RespEvent and
    /// Response live only in the process that holds this object.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class NodeRequestResult : Result
    {
        [DataMemberAttribute(Order = 0)]
        public String Cmd
        {
            get { return _cmd; }
            set { _cmd = value; }
        }
        [DataMemberAttribute(Order = 1)]
        public String Para
        {
            get { return _Para; }
            set { _Para = value; }
        }
        [DataMemberAttribute(Order = 2)]
        public String CmdId
        {
            get { return _CmdId; }
            set { _CmdId = value; }
        }

        /// <summary>
        /// Manual-reset and created unsignaled: once Set, it stays signaled and releases every
        /// waiter until Reset is called; a deserialized instance has null here because the
        /// initializer does not run.
        /// </summary>
        public EventWaitHandle RespEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private String _cmd;
        private String _Para;
        private String _CmdId;
        /// <summary>
        /// Plain field, null until code assigns it, and not part of the serialized form.
        /// </summary>
        public NodeResponseResult Response;
    }

    /// <summary>
    /// Pricing figures; every member has Order 0, so the serialized order is decided by member name
    /// alone.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class GCEPlanResult : Result
    {
        [DataMemberAttribute(Order = 0)]
        public double UserPrice { get { return this._userprice; } set { this._userprice = value; } }
        [DataMemberAttribute(Order = 0)]
        public double SupportPrice { get { return this._supportprice; } set { this._supportprice = value; } }
        [DataMemberAttribute(Order = 0)]
        public double SPPrice { get { return this._spprice; } set { this._spprice = value; } }
        [DataMemberAttribute(Order = 0)]
        public int MinEntUserCount { get { return this._minusercount; } set { this._minusercount = value; } }
        [DataMemberAttribute(Order = 0)]
        public int MinSPUserCount { get { return this._minspusercount; } set { this._minspusercount = value; } }

        /// <summary>
        /// Public defaults read through the properties; they carry no DataMember, so each value is
        /// serialized once, under the property name, and code writing these fields directly has the
        /// same effect as using the setters.
        /// </summary>
        public double _userprice = 59.99;
        public double _spprice = 2.99;
        public double _supportprice = 19.99;
        public int _minusercount = 10;
        public int _minspusercount = 100;
    }

    /// <summary>
    /// Search reply; Contents is null until set, so an empty result may arrive as null rather than
    /// as an empty list.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class GladSearchResult : Result
    {
        [DataMemberAttribute(Order = 0)]
        public List<GladSearchResultNode> Contents { get { return this.m_Results; } set { this.m_Results = value; } }

        private List<GladSearchResultNode> m_Results;
    }

    /// <summary>
    /// Directory listing reply with paging (Marker, IsTruncated), contents, quota and permission
    /// details; it can be filled by contract deserialization or by FromJson.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class DirResult : Result
    {
        [DataMemberAttribute( Order = 3)]
        public String Path
        {
            get { return PathField; }
            set { PathField = value; }
        }
        [DataMemberAttribute( Order = 4)]
        public String Marker
        {
            get { return MarkerField; }
            set { MarkerField = value; }
        }
        [DataMemberAttribute( Order = 5)]
        public Boolean IsTruncated
        {
            get { return IsTruncatedField; }
            set { IsTruncatedField = value; }
        }
        [DataMemberAttribute(Order = 6)]
        public List<FileNode> Contents
        {
            get { return ContentsField; }
            set { ContentsField = value; }
        }
        [DataMemberAttribute(Order= 7)]
        public long Quota
        {
            get { return quota; }
            set { quota = value; }
        }
        [DataMemberAttribute(Order = 8)]
        public long Used
        {
            get { return used; }
            set { used = value; }
        }

        [DataMemberAttribute( Order = 9)]
        public bool CanWrite
        {
            get { return _canwrite; }
            set { _canwrite = value; }
        }
        [DataMemberAttribute(Order = 9)]
        public bool CanRead
        {
            get { return _caread; }
            set { _caread = value; }
        }

        [DataMemberAttribute(Order = 9)]
        public bool CanWriteFile
        {
            get { return _canwritefile; }
            set { _canwritefile = value; }
        }

        [DataMemberAttribute(Order = 9)]
        public bool IsGuest
        {
            get { return _isguest; }
            set { _isguest = value; }
        }
        /// <summary>
        /// Shares Order 5 with IsTruncated and sorts before it by name; likewise the Order 9 group
        /// is written as CanRead, CanWrite, CanWriteFile, IsGuest.
        /// </summary>
        [DataMemberAttribute(Order = 5)]
        public bool DisableVersionedFolder
        {
            get { return _disablever; }
            set { _disablever = value; }
        }
        [DataMemberAttribute(Order = 10)]
        public uint Perm
        {
            get { return perm; }
            set { perm = value; }
        }
       [DataMemberAttribute(Order = 11)]
        public long ChangeVer
        {
            get { return changever; }
            set { changever = value; }
        }
       [DataMemberAttribute(Order = 12)]
        public long DChangeVer
        {
            get { return dchangever; }
            set { dchangever = value; }
        }
       [DataMemberAttribute(Order = 13)]
       public bool HasDeleted
        {
            get { return _hasdeletd; }
            set { _hasdeletd = value; }
        }
       /// <summary>
       /// Order 20 places it after every other member; FromJson does not read this key, so it
       /// changes only through its setter or contract deserialization.
       /// </summary>
       [DataMemberAttribute(Order=20)]
       public bool HasSupportPreviewFile
        {
            get { return _HasSupportPreviewFile; }
            set { _HasSupportPreviewFile = value; }
        }
       [DataMemberAttribute(Order=14)]
       public bool Versioned
        {
            get { return _versioned; }
            set { _versioned = value; }
        }
       /// <summary>
       /// Copies each known key from an already parsed JSON object into the matching property;
       /// absent keys leave the current value, and most type mismatches are swallowed by empty
       /// catches, so parsing continues key by key.
       /// </summary>
       public override void FromJson(Dictionary<String, Object> JsonObj)
        {
            // Base fields are filled first, so any key handled both here and in Result ends with
            // the value set here.
            base.FromJson(JsonObj);
            string key = "Path";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    // Casting null to string yields null, so a JSON null clears Path; a non-string
                    // value throws InvalidCastException, which is caught, leaving Path unchanged.
                    Path = (string)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "Marker";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    Marker = (string)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "IsTruncated";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    // Unboxing needs a boxed bool; a null value or a string such as "true" throws,
                    // is caught, and IsTruncated keeps its prior value.
                    IsTruncated = (bool)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "Contents";
            if (JsonObj.ContainsKey(key))
            {
                // Unlike the other keys, this block has no try, so a value that is not a
                // List<Object>, or a null value, makes FromJson throw and skip every key after
                // Contents.
                List<Object> filelist = (List<Object>)JsonObj[key];
                // Any existing Contents list is replaced before the loop, so if an element fails
                // partway, Contents keeps only the nodes added so far.
                Contents = new List<FileNode>();
                foreach (Object n in filelist)
                {
                    FileNode f = new FileNode();
                    // Each element must be a Dictionary<String, Object>; FileNode.FromJson then
                    // fills that node from its own keys.
                    f.FromJson((Dictionary<String, Object>)n);
                    Contents.Add(f);
                }
            }
            key = "Quota";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    // An unboxing cast needs the boxed type to be exactly long: a boxed long 5
                    // sets Quota to 5, but a boxed int 5 throws, the catch ignores it, and Quota
                    // stays 0.
                    Quota = (long)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "Used";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    Used = (long)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "CanWrite";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    CanWrite = (bool)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "CanRead";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    CanRead = (bool)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "CanWriteFile";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    CanWriteFile = (bool)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "IsGuest";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    IsGuest = (bool)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }

            key = "DisableVersionedFolder";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    DisableVersionedFolder = (bool)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "Perm";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    // The value is unboxed as long and then converted to uint; in an unchecked
                    // context, out-of-range numbers wrap, so -1 becomes 4294967295 and 4294967296
                    // becomes 0.
                    Perm = (uint)(long)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "ChangeVer";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    ChangeVer = (long)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "DChangeVer";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    DChangeVer = (long)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "HasDeleted";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    HasDeleted = (bool)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
           // Last key read; any keys not listed in this method, including HasSupportPreviewFile,
           // are ignored.
           key="Versioned";
             if (JsonObj.ContainsKey(key))
            {
                try
                {
                    Versioned = (bool)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            
          }
        /// <summary>
        /// Path, Marker and Contents start null; IsTruncated and the counters start false or 0.
        /// </summary>
        private String PathField;
        private String MarkerField;
        private Boolean IsTruncatedField;
        private List<FileNode> ContentsField;
        private long quota = 0;
        private long used = 0;
        private bool _isguest = false;
        private bool _disablever = false;
        private bool _hasdeletd = false;
        private bool _HasSupportPreviewFile = false;
        private bool _versioned = false;
            /// <summary>
            /// The three access flags default to true, so a new instance filled from a reply that
            /// omits them reports read and write access.
            /// </summary>
            private bool _canwrite=true;
        private bool _caread=true;
        private bool _canwritefile=true;
        private uint perm = (FileItemPermFlag.GLAD_PERM_READ | FileItemPermFlag.GLAD_PERM_WRITE | FileItemPermFlag.GLAD_PERM_DELETE | FileItemPermFlag.GLAD_PERM_LIST);
        private long changever = 0;
        private long dchangever = 0;

    }

    /// <summary>
    /// Storage capability flags; both share Order 1 and are written by name, FileMove before
    /// SetTimeStamp, and both default to false.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class StoragePluginInfo : Result
    {
        [DataMemberAttribute(Order = 1)]
        public bool FileMove
        {
            get { return _filemove; }
            set { _filemove = value; }
        }
        [DataMemberAttribute(Order = 1)]
        public bool SetTimeStamp
        {
            get { return _settimestame; }
            set { _settimestame = value; }
        }

        private bool _filemove = false;
        private bool _settimestame = false;
    }

    /// <summary>
    /// Update check reply; when deserialized by contract, TaskList and UpdateStatus share Order 2
    /// and are written in that name order.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class UpdateCheckResult : Result
    {
        [DataMemberAttribute(Order = 1)]
        public string PublishedVersion
        {
            get
            {
                return m_PublishedVersion;
            }
            set
            {
                m_PublishedVersion = value;
            }
        }

        [DataMemberAttribute(Order = 2)]
        public string UpdateStatus
        {
            get
            {
                return m_UpdateStatus;
            }
            set
            {
                m_UpdateStatus = value;
            }
        }

        [DataMemberAttribute(Order = 2)]
        public List<NamedValue> TaskList
        {
            get
            {
                return m_TaskList;
            }
            set
            {
                m_TaskList = value;
            }
        }

        /// <summary>
        /// Reads PublishedVersion, TaskList and UpdateStatus independently after the base fields; a
        /// missing key keeps that property's default.
        /// </summary>
        public override void FromJson(Dictionary<String, Object> JsonObj)
        {
            base.FromJson(JsonObj);
            string key = String.Empty;

            key = "PublishedVersion";
            if (JsonObj.ContainsKey(key))
            {
                // The as operator yields null instead of throwing, so a non-string value replaces
                // the empty-string default with null.
                PublishedVersion = JsonObj[key] as String;
            }

            key = "TaskList";
            if (JsonObj.ContainsKey(key))
            {
                // A value that cannot be converted to a List<NamedValue> sets TaskList to null,
                // replacing the empty-list default, so callers must allow for null after parsing.
                try
                {
                    // Serializing the loose dictionary and list value back to JSON text and
                    // deserializing it as List<NamedValue> lets Newtonsoft.Json map nested objects
                    // onto NamedValue without field-by-field code.
                    TaskList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<NamedValue>>(Newtonsoft.Json.JsonConvert.SerializeObject(JsonObj[key]));
                }
                catch (Exception)
                {
                    TaskList = null;
                }
            }

            key = "UpdateStatus";
            if (JsonObj.ContainsKey(key))
            {
                // A present but non-string UpdateStatus becomes null, replacing "noupdate"; only
                // an absent key keeps that default.
                UpdateStatus = JsonObj[key] as String;
            }
        }

        /// <summary>
        /// A new instance starts with an empty version, the "noupdate" status and an empty task
        /// list.
        /// </summary>
        private String m_PublishedVersion = "";
        private String m_UpdateStatus = "noupdate";
        private List<NamedValue> m_TaskList = new List<NamedValue>();
    }

    /// <summary>
    /// File metadata reply; LastModified is kept as text and is not parsed into a date here.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class BasicFileInfo : Result
    {
        [DataMemberAttribute(Order = 3)]
        public bool FileExist
        {
            get { return _exist; }
            set { _exist = value; }
        }
        [DataMemberAttribute(Order = 4)]
        public Int64 Size
        {
            get { return _size; }
            set { _size = value; }
        }
        [DataMemberAttribute(Order = 5)]
        public string ETag
        {
            get { return _etag; }
            set { _etag = value; }
        }
        [DataMemberAttribute(Order = 6)]
        public string LastModified
        {
            get { return _lastmodified; }
            set { _lastmodified = value; }
        }
        [DataMemberAttribute(Order = 7)]
        public bool IsFolder
        {
            get { return _IsFolder; }
            set { _IsFolder = value; }
        }
        private bool _exist = false;
        /// <summary>
        /// Without initializers, Size starts at 0 and ETag and LastModified at null until set.
        /// </summary>
        private Int64 _size;
        private string _etag;
        private string _lastmodified;
        private bool _IsFolder = false;
    }

    /// <summary>
    /// A single search hit; it does not derive from Result, so it carries only its own five
    /// members.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class GladSearchResultNode
    {
        [DataMemberAttribute(Order = 0)]
        public String Name
        {
            get { return this.m_Name; }
            set { this.m_Name = value; }
        }
        [DataMemberAttribute(Order = 1)]
        public String FullPath
        {
            get { return this.m_FullPath; }
            set { this.m_FullPath = value; }
        }
        /// <summary>
        /// Score is a float, so its serialized form is a JSON number while Size is a string.
        /// </summary>
        [DataMemberAttribute(Order = 2)]
        public float Score
        {
            get { return this.m_Score; }
            set { this.m_Score = value; }
        }
        [DataMemberAttribute(Order = 3)]
        public String LastModified
        {
            get { return this.m_LastModified; }
            set { this.m_LastModified = value; }
        }
        /// <summary>
        /// Shares Order 0 with Name; ties sort by name, so Name is written before Size, both ahead
        /// of FullPath.
        /// </summary>
        [DataMemberAttribute(Order = 0)]
        public string Size
        {
            get { return this.m_Size; }
            set { this.m_Size = value; }
        }
        private String m_Name;
        private String m_FullPath;
        private float m_Score;
        private String m_LastModified;
        private string m_Size;
    }

    /// <summary>
    /// Device record with string-only members; the Order values skip 7 and 10, which is harmless
    /// because only their relative order matters.
    /// </summary>
    [DataContractAttribute(Namespace = "")]
    public class GladDBDeviceNode
    {
        [DataMemberAttribute(Order = 0)]
        public String DomainId
        {
            get { return this.m_DomainId; }
            set { this.m_DomainId = value; }
        }
        [DataMemberAttribute(Order = 1)]
        public String UserId
        {
            get { return this.m_UserId; }
            set { this.m_UserId = value; }
        }
        [DataMemberAttribute(Order = 2)]
        public String UserEmail
        {
            get { return this.m_UserEmail; }
            set { this.m_UserEmail = value; }
        }
        [DataMemberAttribute(Order = 3)]
        public String DeviceType
        {
            get { return this.m_DeviceType; }
            set { this.m_DeviceType = value; }
        }
        [DataMemberAttribute(Order = 4)]
        public String HostName
        {
            get { return this.m_HostName; }
            set { this.m_HostName = value; }
        }
        [DataMemberAttribute(Order = 5)]
        public String OsVer
        {
            get { return this.m_OsVer; }
            set { this.m_OsVer = value; }
        }
        [DataMemberAttribute(Order = 6)]
        public String ClientVer
        {
            get { return this.m_ClientVer; }
            set { this.m_ClientVer = value; }
        }
        [DataMemberAttribute(Order = 8)]
        public String InstanceId
        {
            get { return this.m_InstanceId; }
            set { this.m_InstanceId = value; }
        }
        [DataMemberAttribute(Order = 9)]
        public String Status
        {
            get { return this.m_Status; }
            set { this.m_Status = value; }
        }
        [DataMemberAttribute(Order = 11)]
        public String LastLogin
        {
            get { return this.m_LastLogin; }
            set { this.m_LastLogin = value; }
        }
        private String m_DomainId;
        private String m_UserId;
        private String m_UserEmail;
        private String m_DeviceType;
        private String m_HostName;
        private String m_OsVer;
        private String m_ClientVer;
        private String m_InstanceId;
        private String m_Status;
        private String m_LastLogin;
    }
}
