/*
 * Data-contract types, all serialized with an empty XML namespace, that carry the outcome of
 * operations: Result holds the shared Success, Reason and Context fields, and every other class
 * whose name ends in Result extends it with a payload such as name/value lists, shares, ACLs,
 * groups or performance counters. A few types can also rebuild themselves from already-parsed
 * input. Result.FromJson and FromXML read the base fields, and ShareResult, ACLResult,
 * NodePerformanceResult and TallanorGroupResult call the base reader first and then fill their own
 * payload. UploadDownloadProxyPerformanceResult is filled per handler by callers, then Summary
 * folds the handler counters into totals and a readable byte string through FormatBytes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;

namespace user
{               
    /// <summary>
    /// A name/value pair with two Guids, a numeric id and an access time. Data-contract serializers
    /// write members that share an Order value alphabetically within that value, so NvGuid precedes
    /// UserGuid at 2 and Id precedes LastAccessTime at 3.
    /// </summary>
    [DataContract(Namespace = "")]
    public class NamedValue
    {
        #region Private Fields
        /// <summary>
        /// These initial values apply only to instances built through a constructor. A
        /// data-contract serializer creates instances without running constructors or field
        /// initializers, so members missing from the input stay null, Guid.Empty, zero or
        /// DateTime.MinValue.
        /// </summary>
        private string _name = "";
        private string _value = "";
        private Guid _guid = Guid.Empty;
        /// <summary>
        /// Stamped with the local clock at construction, so a new pair reports its creation time as
        /// its last access until LastAccessTime is set.
        /// </summary>
        private DateTime _lastaccess = DateTime.Now;
        private int _id = 0;
        private Guid _userguid = Guid.Empty;
        #endregion

        public NamedValue()
        {

        }

        /// <summary>
        /// Assigns through the properties, which store whatever they are given, so null for either
        /// argument is kept as null.
        /// </summary>
        public NamedValue(string n, string v)
        {
            Name = n;
            Value = v;
        }

        [DataMember(Order = 0)]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember(Order = 1)]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        [DataMember(Order = 2)]
        public Guid NvGuid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        [DataMember(Order = 3)]
        public DateTime LastAccessTime
        {
            get { return _lastaccess; }
            set { _lastaccess = value; }
        }

        [DataMember(Order = 3)]
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember(Order = 2)]
        public Guid UserGuid
        {
            get { return _userguid; }
            set { _userguid = value; }
        }
    }

    [DataContract(Namespace = "")]
    public class NamedValueWithOwner: NamedValue
    {
        /// <summary>
        /// Redeclares UserGuid at Order 3 instead of the base class's 2. The property hides the
        /// inherited one and forwards to it, so both views read and write the same _userguid field.
        /// </summary>
        [DataMember(Order = 3)]
        public Guid UserGuid
        {
            get { return base.UserGuid; }
            set { base.UserGuid = value; }
        }
    }

    /// <summary>
    /// Adds a free-form Tag to the pair. Tag starts null, unlike the base class's Name and Value,
    /// which start as empty strings.
    /// </summary>
    [DataContract(Namespace = "")]
    public class NamedValueWithTag : NamedValue
    {
        #region Private Member
        private string mTag;

        #endregion
        [DataMember(Order = 3)]
        public string Tag
        {
            get { return mTag; }
            set { mTag = value; }
        }
    }

    /// <summary>
    /// Carries a list of tagged pairs. Settings stays null until assigned, so consumers must allow
    /// for a null list as well as an empty one; with no Order it follows the inherited Result
    /// members, since base-class members are written first.
    /// </summary>
    [DataContract(Namespace = "")]
    public class UserNamedValuesResult : Result
    {
        #region Private Members
        private List<NamedValueWithTag> _meta = null;
        #endregion

        [DataMember]
        public List<NamedValueWithTag> Settings
        {
            get { return _meta; }   
            set { _meta = value; }
        }
    }

    [DataContract(Namespace = "")]
    public class MetaResult : Result 
    {
        #region Private Members
        private List<NamedValue> _meta = null;
        /// <summary>
        /// Empty is a separate flag. Nothing here derives it from MetaList, so the sender sets the
        /// two independently.
        /// </summary>
        private bool _empty = false;
        #endregion

        [DataMember(Order = 3)]
        public List<NamedValue> MetaList
        {
            get { return _meta; }
            set { _meta = value; }
        }

        [DataMember(Order = 4)]
        public bool Empty
        {
            get { return _empty; }
            set { _empty = value; }
        }
    }

    /// <summary>
    /// Wraps a single FolderACL under the member name MetaList. It is null until assigned.
    /// </summary>
    [DataContract(Namespace = "")]
    public class FolderAclResult : Result
    {
        #region Private Members
        private FolderACL _meta = null;
        #endregion

        [DataMember(Order = 3)]
        public FolderACL MetaList
        {
            get { return _meta; }
            set { _meta = value; }
        }
    }

    [DataContract(Namespace = "")]
    public class PeerShareResult : Result
    {
        #region Private Members
        private List<PeerShare> _meta = null;
        #endregion

        [DataMember(Order=3)]
        public List<PeerShare> ShareList
        {
            get { return _meta; }
            set { _meta = value; }  
        }
    }

    [DataContract(Namespace = "")]
    public class ShareResult : Result
    {
        #region Private Members
        private List<Share> _meta = null;
        #endregion

        [DataMember(Order = 3)]
        public List<Share> ShareList
        {
            get { return _meta; }
            set { _meta = value; }
        }

        /// <summary>
        /// Rebuilds the base fields and the share list from a parsed JSON object whose objects are
        /// Dictionary&lt;string, object&gt; and whose arrays are List&lt;object&gt;. A single-key
        /// object is treated as a wrapper and replaced by its value, e.g. {"x": {...}} is read from
        /// the inner object; that value must itself be a dictionary or the cast throws.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            if (JsonObj.Count == 1)
            {
                string onlyKey = null;
                foreach (string key in JsonObj.Keys)
                {
                    onlyKey = key;
                }

                JsonObj = (Dictionary<string, object>)JsonObj[onlyKey];
            }

            // The base reader fills Success, Reason and Context from the same dictionary before
            // the list is read.
            base.FromJson(JsonObj);

            string Keyname = "ShareList";
            // If ShareList is absent, any list already held is kept. If it is present, it is
            // replaced by a fresh list, so an empty array yields an empty list rather than null.
            if (JsonObj.ContainsKey(Keyname))
            {
                List<Object> marray = (List<Object>)JsonObj[Keyname];
                _meta = new List<Share>();
                // These casts and each Share.FromJson are not wrapped in try blocks, unlike the
                // base reader's. A malformed entry throws out of this method after the base fields
                // have already been set.
                foreach (Object item in marray)
                {
                    Share a = new Share();
                    a.FromJson((Dictionary<string, object>)item);
                    _meta.Add(a);
                }
            }
        }
    }

    [DataContract(Namespace = "")]
    public class PeerReceivedResult : Result
    {
        #region Private Members
        private List<PeerShareReceived> _meta = null;
        #endregion

        [DataMember(Order = 3)]
        public List<PeerShareReceived> ACLList
        {
            get { return _meta; }
            set { _meta = value; }
        }
    }

    /// <summary>
    /// PublicUri, PublicUriEnabled and HasPublicUri have no Order, so they are written before
    /// ShareObject and ACLList at Order 2. Nothing in this class keeps the three public-link
    /// members consistent with one another.
    /// </summary>
    [DataContract(Namespace = "")]
    public class PeerACLResult : Result
    {
        #region Private Members
        private PeerShare _ShareObject = null;
        private List<PeerShareACL> _meta = null;
        private string _PublicUri = "";
        private bool _PublicUrienabled = false;
        private bool _HasPublicUri = false;

        #endregion

        [DataMember(Order = 2)]
        public PeerShare ShareObject
        {
            get { return _ShareObject; }
            set { _ShareObject = value; }
        }

        [DataMember(Order = 2)]
        public List<PeerShareACL> ACLList
        {
            get { return _meta; }
            set { _meta = value; }
        }

        [DataMember]
        public string PublicUri
        {
            get { return _PublicUri; }
            set { _PublicUri = value; }
        }

        [DataMember]
        public bool PublicUriEnabled
        {
            get { return _PublicUrienabled; }
            set { _PublicUrienabled = value; }
        }
 
        [DataMember]
        public bool HasPublicUri
        {
            get { return _HasPublicUri; }
            set { _HasPublicUri = value; }
        }
    }

    /// <summary>
    /// Every member has Order 0, so the serialized order is alphabetical by member name. Both
    /// object types start as FSOT_UNKNOWN when the instance is constructed in code.
    /// </summary>
    [DataContract(Namespace = "")]
    public class FileResolveResult : Result
    {
        #region Private Private Members
        private string m_ResolvedPath;
        private Guid m_DomainId;
        private Guid m_UserId;
        private string m_RelPath;
        private FileSysObjectType mObjectType = FileSysObjectType.FSOT_UNKNOWN;
        private FileSysObjectType mResolvedObjectType = FileSysObjectType.FSOT_UNKNOWN;
        #endregion

        [DataMember(Order = 0)]
        public string ResolvedPath
        {
            get { return m_ResolvedPath; }
            set { m_ResolvedPath = value; }
        }

        [DataMember(Order = 0)]
        public Guid DomainId
        {
            get { return m_DomainId; }
            set { m_DomainId = value; }
        }

        [DataMember(Order = 0)]
        public Guid UserId
        {
            get { return m_UserId; }
            set { m_UserId = value; }
        }

        [DataMember(Order = 0)]
        public string RelPath
        {
            get { return m_RelPath; }
            set { m_RelPath = value; }
        }

        [DataMember(Order = 0)]
        public FileSysObjectType ObjetcType
        {
            get { return mObjectType; }
            set { mObjectType = value; }
        }

        [DataMember(Order = 0)]
        public FileSysObjectType ResolvedObjetcType
        {
            get { return mResolvedObjectType; }
            set { mResolvedObjectType = value; }
        }
    }

    [DataContract(Namespace = "")]
    public class ACLResult : Result
    {
        #region Private Members
        private List<ShareACL> _meta = null;
        #endregion

        [DataMember(Order = 3)]
        public List<ShareACL> ACLList
        {
            get { return _meta; }
            set { _meta = value; }
        }

        /// <summary>
        /// Reads the base fields, then, if ACLList is present, replaces the list with ShareACL
        /// objects built one per dictionary entry. A missing key leaves the current list. A wrong
        /// element type throws InvalidCastException out of the method, because only the base reader
        /// catches per-field errors.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);

            string Keyname = "ACLList";
            if (JsonObj.ContainsKey(Keyname))
            {
                List<Object> marray = (List<Object>)JsonObj[Keyname];
                _meta = new List<ShareACL>();
                foreach (Object item in marray)
                {
                    ShareACL a = new ShareACL();
                    a.FromJson((Dictionary<string, object>)item);
                    _meta.Add(a);
                }
            }
        }
    }

    /// <summary>
    /// Four counters for one handler. Summary in UploadDownloadProxyPerformanceResult adds them
    /// field by field across handlers, so each value placed here counts toward the matching total.
    /// </summary>
    [DataContract(Namespace = "")]
    public class UploadDownloadHandlerPerf
    {
        #region Private Member
        private long _RequestCount = 0;
        private long _TotalRequestCount = 0;
        private long _TotalFailedRequestCount = 0;
        private long _NetworkUsage = 0;
        #endregion

        [DataMember(Order = 0)]
        public long RequestCount
        {
            get { return _RequestCount; }
            set { _RequestCount = value; }
        }

        [DataMember(Order = 1)]
        public long TotalRequestCount
        {
            get { return _TotalRequestCount; }
            set { _TotalRequestCount = value; }
        }

        [DataMember(Order = 2)]
        public long TotalFailedRequestCount
        {
            get { return _TotalFailedRequestCount; }
            set { _TotalFailedRequestCount = value; }
        }

        [DataMember(Order = 3)]
        public long NetworkUsage
        {
            get { return _NetworkUsage; }
            set { _NetworkUsage = value; }
        }
    }

    /// <summary>
    /// One preview session entry. All members are auto-properties with no Order, so they serialize
    /// alphabetically, and the string members default to null.
    /// </summary>
    [DataContract(Namespace = "")]
    public class PreviewCacheSession
    {
        [DataMember]
        public string UserName
        {
            get;
            set;
        }

        [DataMember]
        public string FileName
        {
            get;
            set;
        }

        [DataMember]
        public string SessionId
        {
            get;
            set;
        }

        [DataMember]
        public long DataSize
        {
            get;
            set;
        }

        [DataMember]
        public long SessionTime
        {
            get;
            set;
        }

        [DataMember]
        public string SessionUserId
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Per-node performance snapshot split by handler. Callers fill the handler objects and the
    /// preview counters, then call Summary to derive RequestCount, TotalRequestCount,
    /// TotalFailedRequestCount, NetworkUsage and FriendlyNetworkUsage.
    /// </summary>
    [DataContract(Namespace = "")]
    public class UploadDownloadProxyPerformanceResult : Result
    {
        #region Private Members
        /// <summary>
        /// Each handler starts as a fresh zeroed instance, so Summary can read them without null
        /// checks. Assigning null to any of the summed handlers makes Summary throw
        /// NullReferenceException.
        /// </summary>
        private UploadDownloadHandlerPerf _ZipDownload = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _Preview = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _Thumb = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _Proxy = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _Multi = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _SyncDownload = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _SyncPutUpload = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _SyncPostUpload = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _ASyncDownload = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _ASyncUpload = new UploadDownloadHandlerPerf();
        private UploadDownloadHandlerPerf _MPreview = new UploadDownloadHandlerPerf();
        /// <summary>
        /// These four totals are overwritten by Summary, so values set directly through the
        /// properties are lost the next time it runs.
        /// </summary>
        private long _RequestCount = 0;
        private long _TotalRequestCount = 0;
        private long _TotalFailedRequestCount = 0;
        private long _NetworkUsage = 0;
        private string _FNetworkUsage = "";
        private string _NodeName = "";
        /// <summary>
        /// _Sessions has no initializer, so PreviewSessions is null until assigned.
        /// </summary>
        private List<PreviewCacheSession> _Sessions;
        private long _PreviewQueueLength = 0;
        private long _PreviewWorkerCount = 0;
        private long _PreviewAsyncQueueCount = 0;
        private long _PreviewDropCount = 0;
        #endregion

        [DataMember(Order = 0)]
        public long RequestCount
        {
            get { return _RequestCount; }
            set { _RequestCount = value; }
        }

        [DataMember(Order = 1)]
        public long TotalRequestCount
        {
            get { return _TotalRequestCount; }
            set { _TotalRequestCount = value; }
        }

        [DataMember(Order = 2)]
        public long TotalFailedRequestCount
        {
            get { return _TotalFailedRequestCount; }
            set { _TotalFailedRequestCount = value; }
        }

        [DataMember(Order = 3)]
        public long NetworkUsage
        {
            get { return _NetworkUsage; }
            set { _NetworkUsage = value; }
        }

        /// <summary>
        /// Text form of NetworkUsage produced by FormatBytes. Only Summary refreshes it, so setting
        /// NetworkUsage alone leaves the text stale.
        /// </summary>
        [DataMember(Order = 3)]
        public string FriendlyNetworkUsage
        {
            get { return _FNetworkUsage; }
            set { _FNetworkUsage = value; }
        }

        [DataMember(Order = 3)]
        public string NodeName
        {
            get { return _NodeName; }
            set { _NodeName = value; }
        }

        #region Work Load

        [DataMember(Order = 5)]
        public UploadDownloadHandlerPerf SyncDownload
        {
            get { return _SyncDownload; }
            set { _SyncDownload = value; }
        }

        [DataMember(Order = 5)]
        public UploadDownloadHandlerPerf SyncPutUpload
        {
            get { return _SyncPutUpload; }
            set { _SyncPutUpload = value; }
        }

        [DataMember(Order = 5)]
        public UploadDownloadHandlerPerf SyncPostUpload
        {
            get { return _SyncPostUpload; }
            set { _SyncPostUpload = value; }
        }

        [DataMember(Order = 5)]
        public UploadDownloadHandlerPerf ASyncDownload
        {
            get { return _ASyncDownload; }
            set { _ASyncDownload = value; }
        }

        [DataMember(Order = 5)]
        public UploadDownloadHandlerPerf ASyncUpload
        {
            get { return _ASyncUpload; }
            set { _ASyncUpload = value; }
        }

        [DataMember(Order = 7)]
        public UploadDownloadHandlerPerf ZipDownload
        {
            get { return _ZipDownload; }
            set { _ZipDownload = value; }
        }

        [DataMember(Order = 7)]
        public UploadDownloadHandlerPerf Preview
        {
            get { return _Preview; }
            set { _Preview = value; }
        }

        [DataMember(Order = 7)]
        public UploadDownloadHandlerPerf Thumb
        {
            get { return _Thumb; }
            set { _Thumb = value; }
        }

        [DataMember(Order = 8)]
        public UploadDownloadHandlerPerf Proxy
        {
            get { return _Proxy; }
            set { _Proxy = value; }
        }

        [DataMember(Order = 8)]
        public UploadDownloadHandlerPerf Multi
        {
            get { return _Multi; }
            set { _Multi = value; }
        }

        [DataMember(Order = 8)]
        public UploadDownloadHandlerPerf MPreview
        {
            get { return _MPreview; }
            set { _MPreview = value; }
        }

        [DataMember]
        public List<PreviewCacheSession> PreviewSessions
        {
            get
            {
                return _Sessions; 
            }

            set
            {
                _Sessions = value;
            }
        }

        /// <summary>
        /// The preview queue, worker, async-queue and drop counters are stored exactly as given and
        /// take no part in Summary.
        /// </summary>
        [DataMember(Order = 2)]
        public long PreviewQueueLength
        {
            get
            {
                return _PreviewQueueLength;
            }

            set
            {
                _PreviewQueueLength = value;
            }
        }

        [DataMember(Order = 2)]
        public long PreviewWorkerCount
        {
            get
            {
                return _PreviewWorkerCount; 
            }

            set
            {
                _PreviewWorkerCount = value;
            }
        }

        [DataMember(Order = 2)]
        public long PreviewAsyncQueueCount
        {
            get
            {
                return _PreviewAsyncQueueCount; 
            }

            set
            {
                _PreviewAsyncQueueCount = value;
            }
        }

        [DataMember(Order = 2)]
        public long PreviewDropCount
        {
            get 
            {
                return _PreviewDropCount; 
            }

            set
            {
                _PreviewDropCount = value; 
            }
        }
        #endregion

        /// <summary>
        /// Scales a byte count to the largest unit it exceeds. max starts at 1024^3 and is divided
        /// by 1024 on each step, so the units are tested as GB, MB, KB, then Bytes with divisor 1.
        /// For 1536, the GB (1073741824) and MB (1048576) tests fail and the KB test passes, giving
        /// "1.5 KB". Exactly 1024 is not above 1024 and falls through to "1024 Bytes". Because the
        /// comparison is strict, 0 and negative counts end with "0 Bytes".
        /// </summary>
        public string FormatBytes(long bytes)
        {
            const int scale = 1024;
            string[] orders = new string[] { "GB", "MB", "KB", "Bytes" };
            long max = (long)Math.Pow(scale, orders.Length - 1);

            foreach (string order in orders)
            {
                // The ##.## pattern prints at most two decimals and drops trailing zeros, so 2048
                // gives "2 KB".
                if (bytes > max)
                    return string.Format("{0:##.##} {1}", decimal.Divide(bytes, max), order);
                max /= scale;
            }
            return "0 Bytes";
        }

        /// <summary>
        /// Recomputes the totals as plain sums over ten handlers: ZipDownload, Preview, Thumb,
        /// Proxy, Multi and the five Sync/ASync handlers. MPreview and the preview queue counters
        /// are not added. For example, ZipDownload.RequestCount 3 and Preview.RequestCount 4, with
        /// all others 0, gives RequestCount 7.
        /// </summary>
        public void Summary()
        {
            _TotalRequestCount = _ZipDownload.TotalRequestCount +
                _Preview.TotalRequestCount +
                _Thumb.TotalRequestCount +
                _Proxy.TotalRequestCount +
                _Multi.TotalRequestCount +
                _SyncDownload.TotalRequestCount +
                _SyncPutUpload.TotalRequestCount +
                _SyncPostUpload.TotalRequestCount +
                _ASyncDownload.TotalRequestCount +
                _ASyncUpload.TotalRequestCount;

            _RequestCount = _ZipDownload.RequestCount +
                _Preview.RequestCount +
                _Thumb.RequestCount +
                _Proxy.RequestCount +
                _Multi.RequestCount +
                _SyncDownload.RequestCount +
                _SyncPutUpload.RequestCount +
                _SyncPostUpload.RequestCount +
                _ASyncDownload.RequestCount +
                _ASyncUpload.RequestCount;

            _TotalFailedRequestCount = _ZipDownload.TotalFailedRequestCount +
                _Preview.TotalFailedRequestCount +
                _Thumb.TotalFailedRequestCount +
                _Proxy.TotalFailedRequestCount +
                _Multi.TotalFailedRequestCount +
                _SyncDownload.TotalFailedRequestCount +
                _SyncPutUpload.TotalFailedRequestCount +
                _SyncPostUpload.TotalFailedRequestCount +
                _ASyncDownload.TotalFailedRequestCount +
                _ASyncUpload.TotalFailedRequestCount;

            _NetworkUsage = _ZipDownload.NetworkUsage +
                _Preview.NetworkUsage +
                _Thumb.NetworkUsage +
                _Proxy.NetworkUsage +
                _Multi.NetworkUsage +
                _SyncDownload.NetworkUsage +
                _SyncPutUpload.NetworkUsage +
                _SyncPostUpload.NetworkUsage +
                _ASyncDownload.NetworkUsage +
                _ASyncUpload.NetworkUsage;

            // Formatting runs last so the text matches the NetworkUsage just computed. It goes
            // through the property, while the totals above are written straight to their fields.
            FriendlyNetworkUsage = FormatBytes(_NetworkUsage);
        }
    }

    /// <summary>
    /// Node-level counters and queue lengths; NodeName is stored in _HostName. Only RequestCount,
    /// TotalRequestCount and RequestTime are read back from XML. The remaining members are filled
    /// by callers or by a serializer.
    /// </summary>
    [DataContract(Namespace = "")]
    public class NodePerformanceResult : Result
    {
        #region Private Member
        private long _RequestCount = 0;
        private long _TotalRequestCount = 0;
        private long _RequestTime = 0;
        private int _PollStatusQueueLength = 0;
        private int _SizeReportQueueLength = 0;
        private int _UploadQueueLength = 0;
        private int _FireChangesQueueLength = 0;
        private int _RegisteredClientCount = 0;
        private int _PendingNodeRequests = 0;
        private int _PendingCompleteNodeRequests = 0;
        /// <summary>
        /// m_Counters has no initializer, so DBCounter is null until assigned.
        /// </summary>
        private List<DBPerfCounter> m_Counters;
        private string _HostName = "";

        private int _PendingHighPriorityDirRequest = 0;
        private int _PendingLowPriorityDirRequest = 0;
        private long _HighPriorityQueueDropCount = 0;
        private long _LowPriorityQueueDropCount = 0;
        private long _HighPriorityDirCount = 0;
        private long _LowPriorityDirCount = 0;
        private long _WinUpgradeCount = 0;
        private int _PendingGetFileInfoRequestCount = 0;
        private int _MaxPendingGetFileInfoRequestCount = 0;
        #endregion

        [DataMember(Order = 0)]
        public long RequestCount
        {
            get { return _RequestCount; }
            set { _RequestCount = value; }
        }

        [DataMember(Order = 1)]
        public long TotalRequestCount
        {
            get { return _TotalRequestCount; }
            set { _TotalRequestCount = value; }
        }

        [DataMember(Order = 2)]
        public long RequestTime
        {
            get { return _RequestTime; }
            set { _RequestTime = value; }
        }

        [DataMember(Order = 2)]
        public int PollStatusQueueLength
        {
            get { return _PollStatusQueueLength; }
            set { _PollStatusQueueLength = value; }
        }

        [DataMember(Order = 2)]
        public int SizeReportQueueLength
        {
            get { return _SizeReportQueueLength; }
            set { _SizeReportQueueLength = value; }
        }

        [DataMember(Order = 2)]
        public int UploadQueueLength
        {
            get { return _UploadQueueLength; }
            set { _UploadQueueLength = value; }
        }

        [DataMember(Order = 2)]
        public int FireChangesQueueLength
        {
            get { return _FireChangesQueueLength; }
            set { _FireChangesQueueLength = value; }
        }

        [DataMember(Order = 2)]
        public int RegisteredClientCount
        {
            get { return _RegisteredClientCount; }
            set { _RegisteredClientCount = value; }
        }

        [DataMember(Order = 2)]
        public int PendingNodeRequests
        {
            get { return _PendingNodeRequests; }
            set { _PendingNodeRequests = value; }
        }

        [DataMember(Order = 2)]
        public int PendingCompleteNodeRequests
        {
            get { return _PendingCompleteNodeRequests; }
            set { _PendingCompleteNodeRequests = value; }
        }

        [DataMember(Order = 3)]
        public string NodeName
        {
            get { return _HostName; }
            set { _HostName = value; }
        }

        [DataMember(Order=2)]
        public int PendingHighPriorityDirRequest
        {
            get 
            {
                return _PendingHighPriorityDirRequest;
            }

            set
            {
                _PendingHighPriorityDirRequest = value;
            }
        }

        [DataMember(Order = 2)]
        public int PendingLowPriorityDirRequest
        {
            get
            {
                return _PendingLowPriorityDirRequest;
            }

            set
            {
                _PendingLowPriorityDirRequest = value;
            }
        }

        [DataMember(Order = 2)]
        public long HighPriorityQueueDropCount
        {
            get
            {
                return _HighPriorityQueueDropCount;
            }

            set
            {
                _HighPriorityQueueDropCount = value;
            }
        }

        [DataMember(Order = 2)]
        public long LowPriorityQueueDropCount
        {
            get
            {
                return _LowPriorityQueueDropCount;
            }
            set
            {
                _LowPriorityQueueDropCount = value;
            }
        }

        [DataMember(Order = 2)]
        public long HighPriorityDirCount
        {
            get
            {
                return _HighPriorityDirCount;
            }
            set
            {
                _HighPriorityDirCount = value;
            }
        }

        [DataMember(Order = 2)]
        public long LowPriorityDirCount
        {
            get
            {
                return _LowPriorityDirCount;
            }
            set
            {
                _LowPriorityDirCount = value;
            }
        }

        [DataMember(Order = 2)]
        public long WinUpgradeCount 
        {
            get
            {
                return _WinUpgradeCount;
            }

            set
            {
                _WinUpgradeCount = value;
            }
        }

        /// <summary>
        /// CacheInfo is an auto-property with no Order, so it is written before the ordered members
        /// and is null until set.
        /// </summary>
        [DataMember]
        public string CacheInfo
        {
            get;
            set;
        }

        [DataMember]
        public List<DBPerfCounter> DBCounter
        {
            get 
            {
                return m_Counters;
            }

            set
            {
                m_Counters = value;
            }
        }

        [DataMember(Order = 2)]
        public int PendingGetFileInfoRequestCount 
        {
            get
            {
                return _PendingGetFileInfoRequestCount;
            }

            set
            {
                _PendingGetFileInfoRequestCount = value;
            }
        }

        [DataMember(Order = 2)]
        public int MaxPendingGetFileInfoRequestCount
        {
            get
            {
                return _MaxPendingGetFileInfoRequestCount;
            }

            set
            {
                _MaxPendingGetFileInfoRequestCount = value;
            }
        }

        /// <summary>
        /// Reads the base fields, then the three request counters. Each XPath starts with //, so it
        /// searches the whole document that owns node rather than only below it, and the first
        /// match in document order wins. A value that long.Parse rejects, such as "12.5" or one too
        /// large for a long, is swallowed and leaves the property unchanged.
        /// </summary>
        public override void FromXML(XmlNode node)
        {
            base.FromXML(node);

            string xpath = string.Empty;

            xpath = "//RequestCount";
            // SelectNodes runs twice for each field: once for the count test and once to fetch the
            // first node.
            if (node.SelectNodes(xpath).Count > 0)
            {
                try
                {
                    RequestCount = long.Parse(node.SelectNodes(xpath).Item(0).InnerText);
                }
                catch (Exception) { }
            }

            xpath = "//TotalRequestCount";
            if (node.SelectNodes(xpath).Count > 0)
            {
                try
                {
                    TotalRequestCount = long.Parse(node.SelectNodes(xpath).Item(0).InnerText);
                }
                catch (Exception) { }
            }

            xpath = "//RequestTime";
            if (node.SelectNodes(xpath).Count > 0)
            {
                try
                {
                    RequestTime = long.Parse(node.SelectNodes(xpath).Item(0).InnerText);
                }
                catch (Exception) { }
            }
        }
    }


    /// <summary>
    /// Base for every result type here: Success starts false, and Reason and the three Context
    /// strings start empty. The class carries both Serializable and DataContract; data-contract
    /// serializers follow the DataContract and DataMember attributes.
    /// </summary>
    [Serializable()]
    [DataContract(Namespace = "")]
    public class Result : JsonBasicObject
    {
        #region Private Member

        private Boolean success = false;
        private String reason = "";
        private string context = "";
        private string context1 = "";
        private string context2 = "";

        #endregion

        #region Data Member

        /// <summary>
        /// Members with equal Order are written alphabetically, so Context, Context1 and Context2
        /// follow Reason in that order.
        /// </summary>
        [DataMember(Order = 0)]
        public Boolean Success
        {
            set
            {
                success = value;
            }

            get
            {
                return success;
            }
        }

        [DataMember(Order = 1)]
        public String Reason
        {
            set
            {
                reason = value;
            }
            get
            {
                return reason;
            }
        }

        [DataMember(Order = 2)]
        public string Context
        {
            set
            {
                context = value;
            }

            get
            {
                return context;
            }
        }

        [DataMember(Order = 2)]
        public string Context1
        {
            set
            {
                context1 = value;
            }

            get
            {
                return context1;
            }
        }

        [DataMember(Order = 2)]
        public string Context2
        {
            set
            {
                context2 = value;
            }

            get
            {
                return context2;
            }
        }

        #endregion

        /// <summary>
        /// Calls Reset, which repeats the initial values of the first three fields.
        /// </summary>
        public Result()
        {
            Reset();
        }

        /// <summary>
        /// Result(true) gives a success with an empty reason and context.
        /// </summary>
        public Result(Boolean _Success)
        {
            Reset();
            Success = _Success;
        }

        /// <summary>
        /// Copies only Success, Reason and Context; Context1 and Context2 keep their initial empty
        /// strings. A null rin throws NullReferenceException on the first read.
        /// </summary>
        public Result(Result rin)
        {
            success = rin.Success;
            reason = rin.Reason;
            context = rin.Context;
        }

        /// <summary>
        /// Clears Success, Reason and Context only. Context1 and Context2 keep whatever was stored
        /// in them.
        /// </summary>
        public void Reset()
        {
            success = false;
            reason = "";
            context = "";
        }

        /// <summary>
        /// Builds Reason from a prompt plus another result's reason. A null Prompt changes nothing.
        /// Otherwise Reason becomes Prompt, and if AnotherResult and its reason are both non-null,
        /// " : " and that reason are appended. For example, Prompt "Upload failed" with another
        /// reason "disk full" gives "Upload failed : disk full", and an empty other reason gives
        /// "Upload failed : ".
        /// </summary>
        public void CopyReason(Result AnotherResult, string Prompt)
        {
            if (Prompt == null)
                return;

            reason = Prompt;

            if (AnotherResult == null)
                return;

            if (AnotherResult.reason == null)
                return;

            reason = reason + " : ";
            reason = reason + AnotherResult.reason;
        }

        /// <summary>
        /// Fills Success, Reason and Context from a parsed JSON object. A dictionary with exactly
        /// one entry is taken as a wrapper and replaced by that entry's value, e.g. {"r":
        /// {"Success": true}} is read from the inner object. A flat object with a single member,
        /// such as {"Success": true}, is unwrapped too, and the cast of its value to a dictionary
        /// throws. Reassigning JsonObj changes only this method's copy of the reference; the caller
        /// still holds the outer dictionary.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            if (JsonObj.Count == 1)
            {
                string rootKey = null;
                // The loop runs once and just captures the single key, since Dictionary offers no
                // positional access.
                foreach (string key in JsonObj.Keys)
                {
                    rootKey = key;
                }
                JsonObj = (Dictionary<string, object>)JsonObj[rootKey];
            }

            // Each field is read only if its key is present. A value of the wrong type, or a null
            // where a bool is expected, throws inside the try and is ignored, so the previous
            // value is kept. Context1 and Context2 are never read here.
            string P = "Success";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Success = (bool)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            P = "Reason";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Reason = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }

            P = "Context";
            if (JsonObj.ContainsKey(P))
            {
                try
                {
                    Context = (string)JsonObj[P];
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Reads Success, Reason and Context from the first element with each name anywhere in the
        /// document that owns node, because a leading // selects from the document root. bool.Parse
        /// accepts "true" or "false" in any letter case and rejects "1". Any failure leaves the
        /// property unchanged. The overrides in this file call this method first.
        /// </summary>
        public virtual void FromXML(System.Xml.XmlNode node)
        {
            string aTag = "//Success";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    Success = bool.Parse(node.SelectNodes(aTag)[0].InnerText);
                }
                catch (System.Exception)
                {
                }
            }

            aTag = "//Reason";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    // InnerText joins all text beneath the element, so nested markup is flattened
                    // into Reason.
                    Reason = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }

            aTag = "//Context";
            if (node.SelectNodes(aTag).Count > 0)
            {
                try
                {
                    Context = node.SelectNodes(aTag)[0].InnerText;
                }
                catch (System.Exception)
                {
                }
            }
        }
    } // Result

    
    /// <summary>
    /// Carrier for cluster lookup fields. It adds no parsing, so FromJson and FromXML fill only the
    /// inherited base fields; the int members default to 0 and the strings to null.
    /// </summary>
    [DataContract(Namespace = "")]
    public class QueryClusterResult : Result
    {
        [DataMember]
        public string AccountStatus
        {
            get;
            set;
        }

        [DataMember]
        public string HostFarmId
        {
            get;
            set;
        }

        [DataMember]
        public string HostName
        {
            get;
            set;
        }

        [DataMember]
        public string EntEndPoint
        {
            get;
            set;
        }

        [DataMember]
        public string ClusterId
        {
            get;
            set;
        }

        [DataMember]
        public int UserCount
        {
            get;
            set;
        }

        [DataMember]
        public int UserPlan
        {
            get;
            set;
        }

        [DataMember]
        public string StartTrialTime
        {
            get;
            set;
        }

        [DataMember]
        public int TrialDays
        {
            get;
            set;
        }
    } // QueryClusterResult

    [DataContract(Namespace = "")]
    public class TallanorGroupResult : Result
    {
        #region Private Member
        private TallanorGroup _g = null;
        #endregion

        [DataMember(Order = 3)]
        public TallanorGroup Group
        {
            get { return _g; }
            set { _g = value; }
        }

        /// <summary>
        /// Reads the base fields, then builds a TallanorGroup from the first Group element anywhere
        /// in the document. Group is assigned only after the group's own FromXML returns, so a
        /// failure there leaves Group as it was, which is null on a new instance.
        /// </summary>
        public override void FromXML(XmlNode node)
        {
            base.FromXML(node);

            string xpath = string.Empty;

            xpath = "//Group";
            if(node.SelectNodes(xpath).Count > 0)
            {
                try
                {
                    TallanorGroup m = new TallanorGroup();
                    m.FromXML(node.SelectNodes(xpath).Item(0));
                    Group = m;
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Groups is null until assigned; no reader in this class fills it.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TallanorGroupsResult : Result
    {
        #region Private Member
        private List<TallanorGroup> _g = null;
        #endregion

        [DataMember(Order = 3)]
        public List<TallanorGroup> Groups
        {
            get { return _g; }
            set { _g = value; }
        }
    }

    /// <summary>
    /// Folder permissions and quota returned as a Result. CanRead starts true while the other flags
    /// start false. A data-contract serializer skips these initializers, so a CanRead missing from
    /// the input reads false.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TallanorFolderInfo : Result
    {
        #region Private Member
        bool m_Subsrcibed = false;
        bool m_CanShare = false;
        bool m_IsTeamFolder = false;
        bool m_CanRead = true;

        long m_FolderQuota = 0;
        long m_FolderUsed = 0;
        #endregion

        [DataMember(Order = 1)]
        public Boolean Subsrcibed
        {
            set
            {
                m_Subsrcibed = value;
            }

            get
            {
                return m_Subsrcibed;
            }
        }

        [DataMember(Order = 1)]
        public Boolean CanShare
        {
            set
            {
                m_CanShare = value;
            }

            get
            {
                return m_CanShare;
            }
        }

        [DataMember(Order = 1)]
        public Boolean IsTeamFolder
        {
            set
            {
                m_IsTeamFolder = value;
            }

            get
            {
                return m_IsTeamFolder;
            }
        }

        [DataMember(Order = 1)]
        public Boolean CanRead
        {
            set
            {
                m_CanRead = value;
            }

            get
            {
                return m_CanRead;
            }
        }

        /// <summary>
        /// FolderQuota and FolderUsed are stored independently; nothing here relates the used
        /// amount to the quota.
        /// </summary>
        [DataMember]
        public long FolderQuota
        {
            set
            {
                m_FolderQuota = value;
            }

            get
            {
                return m_FolderQuota;
            }
        }

        [DataMember]
        public long FolderUsed
        {
            get
            {
                return m_FolderUsed;
            }

            set
            {
                m_FolderUsed = value;
            }
        }
    }

    /// <summary>
    /// A pair of ints, DatePart and Count, both at Order 0 and therefore written as Count then
    /// DatePart.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GladFileChangeCountEntry
    {
        #region Private Member
        int datePart = 0;
        int count = 0;
        #endregion

        [DataMember(Order = 0)]
        public int DatePart
        {
            get { return datePart; }
            set { datePart = value; }
        }

        [DataMember(Order = 0)]
        public int Count
        {
            get { return count; }
            set { count = value; }
        }
    }
}
