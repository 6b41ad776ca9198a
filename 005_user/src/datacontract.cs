/*
 * Defines the data contracts that the user service sends and receives. These are plain classes
 * whose DataMember properties are serialized with an empty XML namespace, and they carry change
 * traces, audit entries, directory listings, poll results, permissions, node commands, and plan
 * and update information. Many of them derive from Result and add their own ordered members, so
 * the DataMember Order values and member names together decide element sequence on the wire.
 * DirResult and UpdateCheckResult can also rebuild themselves from a parsed JSON dictionary: each
 * calls base.FromJson first and then copies every key it recognises. FenraTra and FolderAcls
 * derive display strings from their stored fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

using System.Threading;


namespace user
{
    /// <summary>
    /// No member here has an Order, so DataContractSerializer writes them in ordinal alphabetical
    /// order: DomainId, SlotId, Upload, Usage, UserId.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GladBandwidthUsageRecord
    {
        [DataMember]
        public string DomainId { get; set; }

        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public long SlotId { get; set; }

        [DataMember]
        public long Usage { get; set; }

        [DataMember]
        public int Upload { get; set; }

    }
    /// <summary>
    /// A single change trace entry whose properties are backed by explicit fields.
    /// DataContractSerializer writes the members that have no Order first, alphabetically
    /// (ClientIP, DomainId, HostId, ResolvedPath, UserId), and then the ordered groups.
    /// TraceLocalTime, OrigPath and DisplayTraceTime have no DataMember, so they never travel.
    /// </summary>
    [DataContract(Namespace = "")]
    public class FenraTra
    {
        /// <summary>
        /// ChangeId is the only Order 0 member, so it is always the first ordered element written.
        /// </summary>
        [DataMember(Order = 0)]
        public long ChangeId
        {
            get { return m_ChangdId; }
            set { m_ChangdId = value; }

        }
        [DataMember]
        public string UserId
        {
            get { return m_UserId; }
            set { m_UserId = value; }

        }
        /// <summary>
        /// Order 1 is shared with AbbrevName and AbbrevColor, and ties within one Order are written
        /// alphabetically, so the sequence is AbbrevColor, AbbrevName, ResolvedUserId.
        /// </summary>
        [DataMember(Order = 1)]
        public string ResolvedUserId
        {
            get { return m_ResolvedUserId; }
            set { m_ResolvedUserId = value; }
        }


        [DataMember(Order = 2)]
        public string UserEmail
        {
            get { return m_UserEmail; }
            set { m_UserEmail = value; }
        }


        /// <summary>
        /// UserEmail, FileName and ResolvedFileName all use Order 2, so on the wire they appear as
        /// FileName, ResolvedFileName, UserEmail.
        /// </summary>
        [DataMember(Order = 2)]
        public string FileName
        {
            get { return m_FileName; }
            set { m_FileName = value; }
        }
        [DataMember(Order = 2)]
        public string ResolvedFileName
        {
            get { return m_ResolvedFileName; }
            set { m_ResolvedFileName = value; }
        }
        /// <summary>
        /// Action and Trace share Order 3 and are written in that alphabetical order. TraceTime
        /// then follows alone at Order 4.
        /// </summary>
        [DataMember(Order = 3)]
        public string Action
        {
            get { return m_Action; }
            set { m_Action = value; }
        }
        [DataMember(Order = 3)]
        public string Trace
        {
            get { return m_Trace; }
            set { m_Trace = value; }
        }

        /// <summary>
        /// The time is kept as text exactly as received. Only TraceLocalTime tries to interpret it
        /// as a date.
        /// </summary>
        [DataMember(Order = 4)]
        public string TraceTime
        {
            get { return m_TraceTime; }
            set { m_TraceTime = value; }
        }
        
        [DataMember]
        public string ResolvedPath
        {
            get { return m_ResolvedPath; }
            set { m_ResolvedPath = value; }
        }
        [DataMember]
        public string HostId
        {
            get { return m_HostId; }
            set { m_HostId = value; }
        }
        [DataMember]
        public string ClientIP
        {
            get { return m_ClienIP; }
            set { m_ClienIP = value; }
        }
        [DataMember]
        public string DomainId
        {
            get { return m_DomainId; }
            set { m_DomainId = value; }
        }
        /// <summary>
        /// Parses TraceTime, converts it to local time and formats it with the "G" pattern (short
        /// date plus long time in the current culture). A null or unparsable TraceTime makes
        /// DateTime.Parse throw, and the catch turns that into an empty string instead.
        /// </summary>
        public string TraceLocalTime
        {
            get
            {
                DateTime dt;
                string str;
                try
                {
                    // DateTime.Parse reads the text using the current thread culture, so the same
                    // string can parse differently, or fail, on machines with different regional
                    // settings.
                    dt = DateTime.Parse(m_TraceTime);
                    // When the text carries no offset or zone marker, the parsed Kind is
                    // Unspecified and ToLocalTime treats it as UTC. A value ending in Z or an
                    // explicit offset is shifted from that zone instead.
                    var localTime = dt.ToLocalTime();
                    str = localTime.ToString("G");
                    return str;
                }
                catch (Exception)
                {
                    // Every parse failure is swallowed here, so callers cannot tell a missing time
                    // from a malformed one; both yield "".
                    str = "";
                }
                return str;
            }
        }
        /// <summary>
        /// Copy constructor that copies thirteen properties, from ChangeId to DomainId. AbbrevName,
        /// AbbrevColor, OrigPath and DisplayTraceTime are not copied, so the new object keeps their
        /// initial values ("" for AbbrevName, null for the rest). Passing null throws
        /// NullReferenceException on the first access.
        /// </summary>
        public FenraTra(FenraTra e)
        {
            ChangeId = e.ChangeId;
            UserId = e.UserId;
            ResolvedUserId = e.ResolvedUserId;
            UserEmail = e.UserEmail;
            FileName = e.FileName;
            ResolvedFileName = e.ResolvedFileName;
            Action = e.Action;
            Trace = e.Trace;
            TraceTime = e.TraceTime;
            ResolvedPath = e.ResolvedPath;
            HostId = e.HostId;
            ClientIP = e.ClientIP;
            DomainId = e.DomainId;
        }
        /// <summary>
        /// Needed for code that builds an empty record with new, because declaring the copy
        /// constructor removes the implicit parameterless one.
        /// </summary>
        public FenraTra()
        {

        }
        /// <summary>
        /// These "" defaults apply only to objects built with new. DataContractSerializer creates
        /// instances without running constructors or field initializers, so a deserialized record
        /// missing these elements holds null here.
        /// </summary>
        string m_Trace = "";
        long m_ChangdId = 0;

        string m_HostId = "";
        string m_DomainId = "";
        string m_ClienIP = "";

        /// <summary>
        /// AbbrevName starts as "" while AbbrevColor starts as null, so display code must handle
        /// both empty and null colors.
        /// </summary>
        string m_AName = "";
        [DataMember(Order = 1)]
        public string AbbrevName
        {
            get { return m_AName; }
            set { m_AName = value; }
        }
        string m_AColor;
        [DataMember(Order = 1)]
        public string AbbrevColor
        {
            get { return m_AColor; }
            set { m_AColor = value; }
        }
        string m_UserId;

        string m_ResolvedUserId;
        string m_UserEmail;

        string m_FileName;
        string m_ResolvedFileName;
        string m_Action;

        string m_TraceTime;

        string m_ResolvedPath;

        /// <summary>
        /// Neither OrigPath nor DisplayTraceTime carries DataMember, so both exist only in process
        /// and start null on every instance.
        /// </summary>
        public string OrigPath { get; set; }

        public string DisplayTraceTime { set; get; }
    }

    /// <summary>
    /// Result that pairs a list of FenraTra changes with a user id and a Delay value. Changes stays
    /// null until a caller assigns a list.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TallanorChangesResult : Result
    {
        List<FenraTra> _changes;

        [DataMember(Order = 3)]
        public List<FenraTra> Changes
        {
            get { return _changes; }
            set { _changes = value; }
        }
        string _UserId;
        [DataMember(Order = 4)]
        public string UserId
        {
            get { return _UserId; }
            set { _UserId = value; }
        }
        /// <summary>
        /// The default of 30 holds only for instances made with new. A deserialized object with no
        /// Delay element gets 0, because field initializers are skipped during data contract
        /// deserialization.
        /// </summary>
        int _Delay = 30;
        [DataMember(Order = 4)]
        public int Delay
        {
            get { return _Delay; }
            set { _Delay = value; }
        }
    }
    /// <summary>
    /// Audit record in which every DataMember lacks an Order, so the elements are written
    /// alphabetically. The four auto-properties below carry no DataMember and start null on every
    /// instance.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GladAuditEntry
    {
        [DataMember]
        public string UserId
        {
            get { return m_UserId; }
            set { m_UserId = value; }

        }

        [DataMember]
        public string UserEmail
        {
            get { return m_UserEmail; }
            set { m_UserEmail = value; }
        }
        [DataMember]
        public string FullName
        {
            get { return m_FullName; }
            set { m_FullName = value; }
        }

        [DataMember]
        public string Action
        {
            get { return m_Action; }
            set { m_Action = value; }
        }
        [DataMember]
        public string Trace
        {
            get { return m_Trace; }
            set { m_Trace = value; }
        }

        [DataMember]
        public string TraceTime
        {
            get { return m_TraceTime; }
            set { m_TraceTime = value; }
        }
        [DataMember]
        public string DomainId
        {
            get { return m_DomainId; }
            set { m_DomainId = value; }
        }
        /// <summary>
        /// TraceLocalTime here is a plain settable string, unlike the computed one on FenraTra.
        /// Nothing in this class derives it from TraceTime.
        /// </summary>
        public string TraceLocalTime { set; get; }
        public string AbbrevName { set; get; }
        public string AbbrevColor { set; get; }
        public string DisplayTrace { set; get; }
        string m_UserId;
        string m_UserEmail;
        string m_FullName;
        string m_Action;
        string m_Trace;
        string m_TraceTime;
        string m_DomainId;
    }

    /// <summary>
    /// Wraps a list of audit entries. Audits is null until assigned, and after deserialization if
    /// the element is absent.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TallanorAuditResult : Result
    {
        List<GladAuditEntry> _list;
        [DataMember]
        public List<GladAuditEntry> Audits
        {
            get { return _list; }
            set { _list = value; }
        }
    }

    /// <summary>
    /// Result carrying the domain identifier produced by an admin registration, written after the
    /// base Result members at Order 3.
    /// </summary>
    [DataContract(Namespace = "")]
    public class RegisterAdminResult : Result
    {
        Guid _domainid = System.Guid.Empty;
        [DataMember(Order = 3)]
        public Guid DomainGuid
        {
            get { return _domainid; }
            set { _domainid = value; }
        }
    }
    /// <summary>
    /// A user's e-mail address plus a list of named attributes, where the list is created only when
    /// the first attribute is added.
    /// </summary>
    [DataContract(Namespace = "")]
    public class DomainUser
    {
        string _email;
        List<NamedValue> _attribute;
        [DataMember(Order = 0)]
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }
        [DataMember(Order = 1)]
        public List<NamedValue> Attributes
        {
            get { return _attribute; }
            set { _attribute = value; }
        }
        //Constructor
        public DomainUser()
        {
            // The attribute list starts null rather than empty, so readers of Attributes must
            // check for null before iterating.
            _email = "";
            _attribute = null;
        }
        //Public method
        public void AddAttribute(string name, string value)
        {
            // The NamedValue is filled before taking the lock, so only the list work runs inside
            // the critical section.
            NamedValue nv = new NamedValue();
            nv.Name = name;
            nv.Value = value;

            // Locking on the instance makes the null check, the lazy creation and the Add atomic
            // across concurrent AddAttribute calls. Without it, two threads could each create a
            // list and one attribute would be lost. The Attributes getter and setter do not take
            // this lock.
            lock (this)
            {
                if (_attribute == null)
                {
                    _attribute = new List<NamedValue>();
                }
                // The value is appended without looking for an existing entry with the same name,
                // so repeated names produce duplicate entries in order of addition.
                _attribute.Add(nv);
            }

        }
    }

        /// <summary>
        /// A file system event held in public fields, with M-prefixed wrapper properties that carry
        /// the DataMember attributes and forward to those fields.
        /// </summary>
        public class FileSysNotification
        {
            [DataMember(Order = 0)]
            public string MOrigUserId
            {
                get { return OrigUserId; }
                set { OrigUserId = value; }
            }
            /// <summary>
            /// MTimeStamp only has a getter and returns TimeStamp.ToString() in the current
            /// culture's default format. Incoming text can never be assigned back to TimeStamp
            /// through it.
            /// </summary>
            [DataMember(Order = 1)]
            public string MTimeStamp
            {
                get { return TimeStamp.ToString(); }

            }

            [DataMember(Order = 2)]
            public FileSysOperationType MOpType
            {
                get { return OpType; }
                set { OpType = value; }
            }
            [DataMember(Order = 3)]
            public string MTarget
            {
                get { return Target; }
                set { Target = value; }
            }
            [DataMember(Order = 4)]
            public string MDesc
            {
                get { return Desc; }
                set { Desc = value; }
            }
            [DataMember(Order = 5)]
            public Guid MOrigUserGuid
            {
                get { return OrigUserGuid; }
                set { OrigUserGuid = value; }
            }
            [DataMember(Order = 6)]
            public long MIndex
            {
                get { return Index; }
                set { Index = value; }
            }
            [DataMember(Order = 7)]
            public string MOrigHostId
            {
                get { return OrigHostId; }
                set { OrigHostId = value; }
            }
            [DataMember(Order = 8)]
            public string MFileList
            {
                get { return FileList; }
                set { FileList = value; }
            }
            /// <summary>
            /// MReqUser shares Order 1 with MTimeStamp. Within that tie the names are ordered
            /// alphabetically, so MReqUser is written before MTimeStamp.
            /// </summary>
            [DataMember(Order = 1)]
            public string MReqUser
            {
                get
                {
                    return ReqUser;
                }
                set
                {
                    ReqUser = value;
                }
            }


            /// <summary>
            /// OrigUserId starts as "unknown" rather than null, so an unset originator is
            /// distinguishable from an explicitly emptied one.
            /// </summary>
            public string OrigUserId = "unknown";
            /// <summary>
            /// TimeStamp is captured in local time when the object is constructed, not when the
            /// event is sent.
            /// </summary>
            public DateTime TimeStamp = DateTime.Now;

            public FileSysOperationType OpType;

            public string Target = "";

            public string Desc = "";

            public Guid OrigUserGuid;
            /// <summary>
            /// Index defaults to the construction time as a Windows file time, which counts
            /// 100-nanosecond intervals since 1601 UTC. Later objects therefore usually get larger
            /// values, but two objects created within the clock's resolution can share an Index.
            /// </summary>
            public long Index = DateTime.Now.ToFileTime();

            public string OrigHostId;
            public string FileList = "";

            /// <summary>
            /// ReqUser starts null, unlike the other string fields, which start as "" or "unknown".
            /// </summary>
            public string ReqUser = null;
        }
        

        /// <summary>
        /// Permissions for one folder location. FolderPerms is a raw permission string passed
        /// through as is, while m_Acls holds the parsed entries that PermStr packs back into text.
        /// </summary>
        public class FolderAcls
        {

            [DataMember(Order = 0)]
            public string Location
            {
                get { return m_Location; }
                set { m_Location = value; }
            }

            [DataMember(Order = 0)]
            public string FolderPerms
            {
                get { return m_PemStr; }
                set { m_PemStr = value; }
            }
            /// <summary>
            /// ChildLoaded has no DataMember, so it is a local-only flag that starts false on every
            /// instance.
            /// </summary>
            public bool ChildLoaded
            {
                get { return _ChildLoaded; }
                set { _ChildLoaded = value; }
            }
            /// <summary>
            /// Packs every FolderACL into one string: the records are joined by ';', and each
            /// record has nine comma-separated fields (UserId, CanList, CanRead, CanWrite,
            /// CanDelete, CanShare, DenyAcl, InheritClass, InheritedFrom). For a single entry with
            /// UserId "a" and InheritedFrom null, the result is "a," followed by the six flag texts
            /// and InheritClass, each followed by a comma, so it ends with a trailing comma. A null
            /// or empty list gives "".
            /// </summary>
            public string PermStr
            {
                get
                {
                    string str = "";

                    if (m_Acls == null || m_Acls.Count == 0)
                        return str;
                    else
                    {
                        foreach (FolderACL acl in m_Acls)
                        {
                            // Each record always appends commas, so str is non-empty after the
                            // first record. The ';' therefore goes before every record except the
                            // first, even when a UserId is null or empty.
                            if (!string.IsNullOrEmpty(str))
                                str += ";";


                            str += acl.UserId;
                            str += ",";

                            str += acl.CanList.ToString();
                            str += ",";

                            str += acl.CanRead.ToString();
                            str += ",";

                            str += acl.CanWrite.ToString();
                            str += ",";

                            str += acl.CanDelete.ToString();
                            str += ",";

                            str += acl.CanShare.ToString();
                            str += ",";

                            str += acl.DenyAcl.ToString();
                            str += ",";

                            str += acl.InheritClass.ToString();

                            // The comma before InheritedFrom is written unconditionally, so a
                            // record keeps nine fields even when InheritedFrom is null and that
                            // last field is empty.
                            str += ",";
                            if (acl.InheritedFrom != null)
                                str += acl.InheritedFrom;
                        }
                        return str;
                    }
                }
            }
            public string m_Location = "";
            public List<FolderACL> m_Acls = null;


            /// <summary>
            /// m_PemStr backs FolderPerms on its own. PermStr never reads it, so the raw string and
            /// the packed ACL text can differ.
            /// </summary>
            public string m_PemStr = null;
            bool _ChildLoaded = false;
        }


        

        /// <summary>
        /// Bundle returned by a poll: quota and usage figures, two change versions, folder
        /// permissions, notification lists, endpoints, file change traces, a caller id and a time
        /// difference. Every list starts null, and PollingInterval starts at 10000 only for objects
        /// made with new.
        /// </summary>
        [DataContract(Namespace = "")]
        public class SysPollResult : Result
        {
            long quota = 0;
            [DataMember(Order = 0)]
            public long Quota
            {
                get { return quota; }
                set { quota = value; }
            }
            long used = 0;
            [DataMember(Order = 1)]
            public long Used
            {
                get { return used; }
                set { used = value; }
            }
            /// <summary>
            /// ChangeVer and DChangeVer are carried as separate counters. This class does not
            /// compare them or relate them to each other.
            /// </summary>
            long changever = 0;
            [DataMember(Order = 2)]
            public long ChangeVer
            {
                get { return changever; }
                set { changever = value; }
            }
            long dchangever = 0;
            [DataMember(Order = 3)]
            public long DChangeVer
            {
                get { return dchangever; }
                set { dchangever = value; }
            }

            /// <summary>
            /// Permissions and Changes stay null unless the server fills them, so consumers must
            /// treat null as "nothing sent".
            /// </summary>
            List<FolderAcls> facls = null;
            [DataMember(Order = 4)]
            public List<FolderAcls> Permissions
            {
                get { return facls; }
                set { facls = value; }
            }
            List<FileSysNotification> changes = null;
            [DataMember(Order = 5)]
            public List<FileSysNotification> Changes
            {
                get { return changes; }
                set { changes = value; }
            }
            /// <summary>
            /// PollingInterval shares Order 6 with SelfChanges, and alphabetical tie-breaking
            /// writes PollingInterval first.
            /// </summary>
            long pollinterval = 10000;
            [DataMember(Order = 6)]
            public long PollingInterval
            {
                get { return pollinterval; }
                set { pollinterval = value; }
            }
            List<FileSysNotification> selfchanges = null;
            [DataMember(Order = 6)]
            public List<FileSysNotification> SelfChanges
            {
                get { return selfchanges; }
                set { selfchanges = value; }
            }

            /// <summary>
            /// NSEndPoint, PortalEndPoint and WorkeNodeName all use Order 7 and are written in that
            /// alphabetical order.
            /// </summary>
            string nsendpoint = "";
            [DataMember(Order = 7)]
            public string NSEndPoint
            {
                get { return nsendpoint; }
                set { nsendpoint = value; }
            }

            string portalendpoint = "";
            [DataMember(Order = 7)]
            public string PortalEndPoint
            {
                get { return portalendpoint; }
                set { portalendpoint = value; }
            }

            string workeNodeName = "";
            [DataMember(Order = 7)]
            public string WorkeNodeName
            {
                get { return workeNodeName; }
                set { workeNodeName = value; }
            }

            /// <summary>
            /// FileChanges and CallerId share Order 8, so CallerId is written before FileChanges.
            /// </summary>
            List<FenraTra> _changes;
            [DataMember(Order = 8)]
            public List<FenraTra> FileChanges
            {
                get { return _changes; }

                set { _changes = value; }
            }
            string callingId = "";
            [DataMember(Order = 8)]
            public string CallerId
            {
                get { return callingId; }
                set { callingId = value; }
            }

            long timeDiff = 0;
            [DataMember(Order = 9)]
            public long TimeDiff
            {
                get { return timeDiff; }
                set { timeDiff = value; }
            }
        }


        [DataContract(Namespace = "")]
        public class PermResult : Result
        {
            /// <summary>
            /// The default permission combines the READ, WRITE, DELETE and LIST flags with a
            /// bitwise OR, but only for instances made with new. A deserialized result missing Perm
            /// holds 0.
            /// </summary>
            uint perm = FileItemPermFlag.GLAD_PERM_READ | FileItemPermFlag.GLAD_PERM_WRITE | FileItemPermFlag.GLAD_PERM_DELETE | FileItemPermFlag.GLAD_PERM_LIST;
            [DataMember(Order = 1)]
            public uint Perm
            {
                get { return perm; }
                set { perm = value; }
            }
            long changever = 0;
            [DataMember(Order = 2)]
            public long ChangeVer
            {
                get { return changever; }
                set { changever = value; }
            }
            long dchangever = 0;
            [DataMember(Order = 3)]
            public long DChangeVer
            {
                get { return dchangever; }
                set { dchangever = value; }
            }
        }
        /// <summary>
        /// Reply to a node command, matched to its request by CmdId. m_CreateTime is a public field
        /// without DataMember that records when this object was constructed locally.
        /// </summary>
        [DataContract(Namespace = "")]
        public class NodeResponseResult : Result
        {
            public DateTime m_CreateTime = DateTime.Now;
            string _Result;
            [DataMember(Order = 0)]
            public string CmdResult
            {
                get { return _Result; }
                set { _Result = value; }
            }
            string _CmdId;
            [DataMember(Order = 1)]
            public string CmdId
            {
                get { return _CmdId; }
                set { _CmdId = value; }
            }
            string _SyncStatus;
            [DataMember(Order = 2)]
            public string SyncStatus
            {
                get { return _SyncStatus; }
                set { _SyncStatus = value; }
            }
        }

        
        /// <summary>
        /// Command sent to a node. RespEvent and Response are local fields without DataMember, used
        /// to hand a NodeResponseResult back to whoever waits on the request.
        /// </summary>
        [DataContract(Namespace = "")]
        public class NodeRequestResult : Result
        {
            /// <summary>
            /// A manual-reset event created unsignalled. Once Set, it releases every waiter and
            /// stays signalled until Reset is called, so late waiters do not block. The handle is
            /// an operating system resource owned by this object.
            /// </summary>
            public EventWaitHandle RespEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            public NodeResponseResult Response = null;


            string _cmd;
            [DataMember(Order = 0)]
            public string Cmd
            {
                get { return _cmd; }
                set { _cmd = value; }
            }
            string _Para;
            [DataMember(Order = 1)]
            public string Para
            {
                get { return _Para; }
                set { _Para = value; }
            }
            string _CmdId;
            [DataMember(Order = 2)]
            public string CmdId
            {
                get { return _CmdId; }
                set { _CmdId = value; }
            }
        }

        
        /// <summary>
        /// Plan pricing and minimum counts. All five members share Order 0, so they are written
        /// alphabetically: MinEntUserCount, MinSPUserCount, SPPrice, SupportPrice, UserPrice. The
        /// defaults apply only to objects made with new.
        /// </summary>
        [DataContract(Namespace = "")]
        public class GCEPlanResult : Result
        {
            public double _userprice = 59.99;
            [DataMember(Order = 0)]
            public double UserPrice
            {
                get { return _userprice; }
                set { _userprice = value; }
            }
            public double _spprice = 2.99;
            /// <summary>
            /// SupportPrice reads and writes _supportprice, declared below, not the _spprice field
            /// declared just above it. SPPrice likewise uses _spprice.
            /// </summary>
            [DataMember(Order = 0)]
            public double SupportPrice
            {
                get { return _supportprice; }
                set { _supportprice = value; }
            }
            public double _supportprice = 19.99;
            [DataMember(Order = 0)]
            public double SPPrice
            {
                get { return _spprice; }
                set { _spprice = value; }
            }
            public int _minusercount = 10;
            [DataMember(Order = 0)]
            public int MinEntUserCount
            {
                get { return _minusercount; }
                set { _minusercount = value; }
            }
            public int _minspusercount = 100;
            [DataMember(Order = 0)]
            public int MinSPUserCount
            {
                get { return _minspusercount; }
                set { _minspusercount = value; }
            }
        }
        /// <summary>
        /// Wraps search result nodes. Contents is null until assigned.
        /// </summary>
        [DataContract(Namespace = "")]
        public class GladSearchResult : Result
        {
            List<GladSearchResultNode> m_Results = null;
            [DataMember(Order = 0)]
            public List<GladSearchResultNode> Contents
            {
                get { return m_Results; }
                set { m_Results = value; }
            }
        }
        [DataContract(Namespace = "")]
        public class AttachedFoldersResult : Result
        {
            List<GladLinkedFolder> mAttachedFolders = null;
            [DataMember]
            public List<GladLinkedFolder> AttachedFolders
            {
                get { return mAttachedFolders; }
                set { mAttachedFolders = value; }
            }

        }

        /// <summary>
        /// Result of listing a directory. It holds the path, the paging marker and truncation flag,
        /// the entries, storage figures, permission flags, versioning and capability flags, item
        /// counts and linked folders. CanWrite, CanRead, CanWriteFile, NTFSCanWrite and
        /// SupportPurge default to true on new instances; the other flags default to false and the
        /// counts to 0.
        /// </summary>
        [DataContract(Namespace = "")]
        public class DirResult : Result
        {

            string PathField=null;
            [DataMember]
            public string Path
            {
                get { return PathField; }
                set { PathField = value; }
            }
            string MarkerField=null;
            [DataMember]
            public string Marker
            {
                get { return MarkerField; }
                set { MarkerField = value; }
            }
            bool IsTruncatedField=false;
            [DataMember]
            public bool IsTruncated
            {
                get { return IsTruncatedField; }
                set { IsTruncatedField = value; }
            }
            List<FileNode> ContentsField;
            [DataMember]
            public List<FileNode> Contents
            {
                get { return ContentsField; }
                set { ContentsField = value; }
            }

            long quota = 0;
            [DataMember]
            public long Quota
            {
                get { return quota; }
                set { quota = value; }
            }
            long used = 0;
            [DataMember]
            public long Used
            {
                get { return used; }
                set { used = value; }
            }
            bool _canwrite = true;
            [DataMember]
            public bool CanWrite
            {
                get { return _canwrite; }
                set { _canwrite = value; }
            }
            bool _caread = true;
            [DataMember]
            public bool CanRead
            {
                get { return _caread; }
                set { _caread = value; }
            }

            bool _canwritefile = true;
            [DataMember]
            public bool CanWriteFile
            {
                get { return _canwritefile; }
                set { _canwritefile = value; }
            }

            bool _isguest = false;
            [DataMember]
            public bool IsGuest
            {
                get { return _isguest; }
                set { _isguest = value; }
            }

            bool _disablever = false;
            [DataMember]
            public bool DisableVersionedFolder
            {
                get { return _disablever; }
                set { _disablever = value; }
            }


            /// <summary>
            /// Same four-flag default as PermResult. FromJson replaces it only when a "Perm" key
            /// holds a boxed long.
            /// </summary>
            uint perm = FileItemPermFlag.GLAD_PERM_READ | FileItemPermFlag.GLAD_PERM_WRITE | FileItemPermFlag.GLAD_PERM_DELETE | FileItemPermFlag.GLAD_PERM_LIST;
            [DataMember]
            public uint Perm
            {
                get { return perm; }
                set { perm = value; }
            }
            long changever = 0;
            [DataMember]
            public long ChangeVer
            {
                get { return changever; }
                set { changever = value; }
            }
            long dchangever = 0;
            [DataMember]
            public long DChangeVer
            {
                get { return dchangever; }
                set { dchangever = value; }
            }

            bool _hasdeletd = false;
            [DataMember]
            public bool HasDeleted
            {
                get { return _hasdeletd; }
                set { _hasdeletd = value; }
            }
            bool _HasSupportPreviewFile = false;
            [DataMember]
            public bool HasSupportPreviewFile
            {
                get { return _HasSupportPreviewFile; }
                set { _HasSupportPreviewFile = value; }
            }

            bool _versioned = false;
            [DataMember]
            public bool Versioned
            {
                get { return _versioned; }
                set { _versioned = value; }
            }

            long _items = 0;
            [DataMember]
            public long Items
            {
                get { return _items; }
                set { _items = value; }
            }

            long _totalitems = 0;
            [DataMember]
            public long TotalItems
            {
                get { return _totalitems; }
                set { _totalitems = value; }
            }


            long _FolderSize = 0;
            [DataMember]
            public long FolderSize
            {
                get { return _FolderSize; }
                set { _FolderSize = value; }
            }

            bool _supportPurge = true;
            [DataMember]
            public bool SupportPurge
            {
                get { return _supportPurge; }
                set { _supportPurge = value; }
            }
            bool _SupportWebChunk = false;
            [DataMember]
            public bool SupportWebChunk
            {
                get { return _SupportWebChunk; }
                set { _SupportWebChunk = value; }
            }

            bool _ViewOnly = false;
            [DataMember]
            public bool ViewOnly
            {
                get { return _ViewOnly; }
                set { _ViewOnly = value; }
            }
            bool _NTFSCanWrite = true;
            [DataMember]
            public bool NTFSCanWrite
            {
                get { return _NTFSCanWrite; }
                set { _NTFSCanWrite = value; }
            }
            bool _NotHomeStorage = false;
            [DataMember]
            public bool NotHomeStorage
            {
                get { return _NotHomeStorage; }
                set { _NotHomeStorage = value; }
            }

            List<GladLinkedFolder> mLinkedFolders = null;
            [DataMember]
            public List<GladLinkedFolder> LinkedFolders
            {
                get { return mLinkedFolders; }
                set { mLinkedFolders = value; }
            }

       /// <summary>
       /// Fills the listing from a parsed JSON dictionary after the base class has read its own
       /// keys. Each recognised key is cast and assigned inside a try whose catch does nothing, so
       /// a value of the wrong type leaves the previous value. The keys handled are Path, Marker,
       /// IsTruncated, Contents, Quota, Used, CanWrite, CanRead, CanWriteFile, IsGuest,
       /// DisableVersionedFolder, Perm, ChangeVer, DChangeVer, HasDeleted and Versioned. All other
       /// members keep their values.
       /// </summary>
       public override void FromJson(Dictionary<String, Object> JsonObj)
        {
            base.FromJson(JsonObj);
            string key = "Path";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    // A direct cast to string succeeds for a string or a null value, so a JSON
                    // null sets Path to null. Any other type throws and is ignored.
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
                    IsTruncated = (bool)JsonObj[key];
                }
                catch (Exception e)
                {
                }
            }
            key = "Contents";
            if (JsonObj.ContainsKey(key))
            {
                // Unlike the other keys, Contents has no try. A value that is not a List<Object>,
                // or an element that is not a Dictionary<String, Object>, throws
                // InvalidCastException out of FromJson, and a null value throws
                // NullReferenceException at the foreach.
                List<Object> filelist = (List<Object>)JsonObj[key];
                // The list is always replaced, not appended to, so entries from an earlier parse
                // are dropped. Each element is parsed by FileNode.FromJson in order.
                Contents = new List<FileNode>();
                foreach (Object n in filelist)
                {
                    FileNode f = new FileNode();
                    f.FromJson((Dictionary<String, Object>)n);
                    Contents.Add(f);
                }
            }
            key = "Quota";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    // Unboxing requires the exact type. A boxed long works, but a boxed int or
                    // double throws InvalidCastException, which is swallowed, leaving Quota
                    // unchanged.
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
                    // The value must be a boxed long, which is then narrowed to uint. In an
                    // unchecked context, bits above 32 are dropped, so 4294967297 becomes 1.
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
                    // ChangeVer and DChangeVer follow the same exact-long rule as Quota and Used.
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
           // Versioned is the last key read. HasSupportPreviewFile, Items, TotalItems and
           // FolderSize keep their current values because no key for them is read.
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
        }

        /// <summary>
        /// Nine capability flags, all false by default. They share Order 1, so they are written
        /// alphabetically: BacthOperation, FileMove, LockFile, RenameFolder, RestoreFolder,
        /// SetFolderTimeStamp, SetLastUpdater, SetTimeStamp, Snapshot.
        /// </summary>
        [DataContract(Namespace = "")]
        public class StoragePluginInfo : Result
        {
            bool _filemove = false;
            [DataMember(Order = 1)]
            public bool FileMove
            {
                get { return _filemove; }
                set { _filemove = value; }
            }
            bool _settimestame = false;
            [DataMember(Order = 1)]
            public bool SetTimeStamp
            {
                get { return _settimestame; }
                set { _settimestame = value; }
            }
            bool _renamefolder = false;
            [DataMember(Order = 1)]
            public bool RenameFolder
            {
                get { return _renamefolder; }
                set { _renamefolder = value; }
            }
            bool _setfoldertimestame = false;
            [DataMember(Order = 1)]
            public bool SetFolderTimeStamp
            {
                get { return _setfoldertimestame; }
                set { _setfoldertimestame = value; }
            }
            bool _lockfile = false;
            [DataMember(Order = 1)]
            public bool LockFile
            {
                get { return _lockfile; }
                set { _lockfile = value; }
            }
            bool _setlastupdater = false;
            [DataMember(Order = 1)]
            public bool SetLastUpdater
            {
                get { return _setlastupdater; }
                set { _setlastupdater = value; }
            }
            bool _restorefolder = false;
            [DataMember(Order = 1)]
            public bool RestoreFolder
            {
                get { return _restorefolder; }
                set { _restorefolder = value; }
            }

            bool _snapshot = false;
            [DataMember(Order = 1)]
            public bool Snapshot
            {
                get { return _snapshot; }
                set { _snapshot = value; }
            }
            bool _batchop = false;
            [DataMember(Order = 1)]
            public bool BacthOperation
            {
                get { return _batchop; }
                set { _batchop = value; }
            }
        }
        [DataContract(Namespace = "")]
        public class UpdateCheckResult : Result
        {

            //publish version
            string m_PublishedVersion = "";
            [DataMember(Order = 1)]
            public string PublishedVersion
            {
                get { return m_PublishedVersion; }
                set { m_PublishedVersion = value; }
            }

            /// <summary>
            /// UpdateStatus starts as "noupdate", and TaskList starts as an empty list. Both
            /// defaults exist only on instances made with new.
            /// </summary>
            string m_UpdateStatus = "noupdate";
            [DataMember(Order = 2)]
            public string UpdateStatus
            {
                get { return m_UpdateStatus; }
                set { m_UpdateStatus = value; }
            }

            List<NamedValue> m_TaskList = new List<NamedValue>();
            [DataMember(Order = 2)]
            public List<NamedValue> TaskList
            {
                get { return m_TaskList; }
                set { m_TaskList = value; }
            }

        /// <summary>
        /// Reads PublishedVersion, TaskList and UpdateStatus after the base class has read its own
        /// keys. A missing key leaves the current value untouched.
        /// </summary>
        public override void FromJson(Dictionary<String, Object> JsonObj)
        {
            base.FromJson(JsonObj);
            string key = String.Empty;

            key = "PublishedVersion";
            if (JsonObj.ContainsKey(key))
            {
                // The as-cast never throws. A present key whose value is not a string sets
                // PublishedVersion to null, not to the "" default.
                PublishedVersion = JsonObj[key] as String;
            }

            key = "TaskList";
            if (JsonObj.ContainsKey(key))
            {
                // A value that cannot be converted to a List<NamedValue> sets TaskList to null,
                // replacing the empty-list default, so callers must allow for null after parsing.
                try
                {
                    // The value is serialized back to JSON text with Json.NET and then
                    // deserialized as List<NamedValue>, which converts whatever shape the
                    // dictionary parser produced into typed entries. A JSON null becomes the text
                    // "null", which deserializes to a null list without throwing.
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
                // As with PublishedVersion, a non-string value here becomes null, and a missing
                // key keeps "noupdate".
                UpdateStatus = JsonObj[key] as String;
            }
        }
        }

        


        

}
