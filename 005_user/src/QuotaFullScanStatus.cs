/*
 * Holds the progress and running totals of a scan as a data contract in the empty namespace: run
 * flags and timestamps, stage and loop counters, per-domain progress, grand totals, bucket
 * counters and a per-suffix tally. Callers fill the public properties and feed AddSuffix, while
 * reset zeroes the bucket and per-scan record counters and leaves grand totals, timestamps and the
 * suffix tally alone. Some members only travel outward: the SuffixMap and BornDate setters discard
 * their input, and the OnDeserializing hook recreates the dictionary so the object stays usable
 * after being read back.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class QuotaFullScanStatus
    {
        /// <summary>
        /// Defaults to true on construction; DataContractSerializer does not run field
        /// initializers, so a deserialized object takes this value from the data, or false if the
        /// element is absent, and the same holds for every initializer below.
        /// </summary>
        private bool _FullScanShallRun = true;

        [DataMember(Order = 0)]
        public bool FullScanShallRun
        {
            get { return _FullScanShallRun; }
            set { _FullScanShallRun = value; }
        }

        /// <summary>
        /// Start, finish and heartbeat all default to the construction time, so
        /// FullScan_LastDuration on a fresh object is close to zero rather than meaningless.
        /// </summary>
        private DateTime _FullScan_LastStart = DateTime.Now;
        [DataMember(Order = 1)]
        public DateTime FullScan_LastStart
        {
            get { return _FullScan_LastStart; }
            set { _FullScan_LastStart = value; }
        }

        private DateTime _FullScan_LastFinish = DateTime.Now;
        [DataMember(Order = 2)]
        public DateTime FullScan_LastFinish
        {
            get { return _FullScan_LastFinish; }
            set { _FullScan_LastFinish = value; }
        }

        /// <summary>
        /// Not serialized; computed as finish minus start on every read, e.g. start 10:00:00 and
        /// finish 10:07:30 give 00:07:30, and if LastStart is set later than LastFinish the result
        /// is negative.
        /// </summary>
        public TimeSpan FullScan_LastDuration
        {
            get
            {
                return _FullScan_LastFinish.Subtract(_FullScan_LastStart);
            }
        }

        /// <summary>
        /// Backing field for FullScan_TotalDomains; the serialized element takes the property's
        /// name, not this field's.
        /// </summary>
        private int _FullScan_TotalUsers = 0;
        [DataMember(Order = 3)]
        public int FullScan_TotalDomains
        {
            get { return _FullScan_TotalUsers; }
            set { _FullScan_TotalUsers = value; }
        }

        private int _FullScan_TotalNormalUser = 0;
        [DataMember(Order = 4)]
        public int FullScan_TotalNormalUser
        {
            get { return _FullScan_TotalNormalUser; }
            set { _FullScan_TotalNormalUser = value; }
        }


        private int _FullScan_WorkOnUser = 0;
        /// <summary>
        /// Shares Order 4 with FullScan_TotalNormalUser; with equal order the serializer sorts by
        /// name, so FullScan_TotalNormalUser is written first.
        /// </summary>
        [DataMember(Order = 4)]
        public int FullScan_WorkOnUser
        {
            get { return _FullScan_WorkOnUser; }
            set { _FullScan_WorkOnUser = value; }
        }

        private DateTime _FullScan_HeartBeat = DateTime.Now;
        [DataMember(Order = 5)]
        public DateTime FullScan_HeartBeat
        {
            get { return _FullScan_HeartBeat; }
            set { _FullScan_HeartBeat = value; }
        }

        private bool _LiveThread = false;
        [DataMember(Order = 6)]
        public bool FullScan_LiveThread
        {
            get { return _LiveThread; }
            set { _LiveThread = value; }
        }
        /// <summary>
        /// Numbered from zero, and _stage has no initializer, so STAGE_IDLE is the value for a new
        /// object.
        /// </summary>
        public enum CurrentStage 
        {
            STAGE_IDLE = 0,
            STARE_REVIEWACCT,
            STAGE_FULLSCAN_NORMAL,
            STAGE_FULLSCAN_OPTIMIZED
        }


        CurrentStage _stage;
        /// <summary>
        /// Shares Order 6 with FullScan_LiveThread; name sorting puts FullScan_LiveThread before
        /// ScanStage.
        /// </summary>
        [DataMember(Order = 6)]
        public CurrentStage ScanStage
        {
            get { return _stage; }
            set { _stage = value; }
        }


        /// <summary>
        /// No initializer, so it starts at zero; nothing in this class changes it.
        /// </summary>
        int _loopcount;
        [DataMember(Order=7)]
        public int LoopCount
        {
            get { return _loopcount; }
            set { _loopcount = value; }
        }

        #region Folder scan
        /// <summary>
        /// Set to the construction time; the setter ignores its argument, so the value is written
        /// out but reading it back leaves whatever the new object already holds.
        /// </summary>
        private DateTime _borndate = DateTime.Now;
        [DataMember(Order = 8)]
        public DateTime BornDate
        {
            get { return _borndate; }
            set {  }
        }

        /// <summary>
        /// Backing field for FolderScan_TotalDomainHasActivities; like the other domain counters it
        /// is untouched by reset.
        /// </summary>
        private int _FullScan_TotalDomainHasActivities = 0;

        [DataMember(Order = 9)]
        public int FolderScan_TotalDomainHasActivities
        {
            get { return _FullScan_TotalDomainHasActivities; }
            set { _FullScan_TotalDomainHasActivities = value; }
        }

        private int _FolderScan_WorkOnDomain = 0;
        [DataMember(Order = 10)]
        public int FolderScan_WorkOnDomain
        {
            get { return _FolderScan_WorkOnDomain; }
            set { _FolderScan_WorkOnDomain = value; }
        }

        #endregion

        #region Overal Stats
        /// <summary>
        /// The grand file, directory and size totals are longs and are not cleared by reset, so
        /// they keep accumulating until a caller sets them.
        /// </summary>
        private long _FullScan_GrandTotalFile = 0;
        [DataMember(Order = 11)]
        public long FullScan_GrandTotalFile
        {
            get { return _FullScan_GrandTotalFile; }
            set { _FullScan_GrandTotalFile = value; }
        }

        private long _FullScan_GrandTotalDir = 0;
        [DataMember(Order = 12)]
        public long FullScan_GrandTotalDir
        {
            get { return _FullScan_GrandTotalDir; }
            set { _FullScan_GrandTotalDir = value; }
        }

        private long _FullScan_GrandTotalSize = 0;
        [DataMember(Order = 13)]
        public long FullScan_GrandTotalSize
        {
            get { return _FullScan_GrandTotalSize; }
            set { _FullScan_GrandTotalSize = value; }
        }

        /// <summary>
        /// Order 14 is unused; the twelve bucket counters run from Order 15 to 26, and reset zeroes
        /// all of them.
        /// </summary>
        private int _FullScan_100K = 0;
        [DataMember(Order = 15)]
        public int FullScan_100K
        {
            get { return _FullScan_100K; }
            set { _FullScan_100K = value; }
        }

        private int _FullScan_200K = 0;
        [DataMember(Order = 16)]
        public int FullScan_200K
        {
            get { return _FullScan_200K; }
            set { _FullScan_200K = value; }
        }

        private int _FullScan_500K = 0;
        [DataMember(Order = 17)]
        public int FullScan_500K
        {
            get { return _FullScan_500K; }
            set { _FullScan_500K = value; }
        }

        private int _FullScan_1M = 0;
        [DataMember(Order = 18)]
        public int FullScan_1M
        {
            get { return _FullScan_1M; }
            set { _FullScan_1M = value; }
        }

        private int _FullScan_2M = 0;
        [DataMember(Order = 19)]
        public int FullScan_2M
        {
            get { return _FullScan_2M; }
            set { _FullScan_2M = value; }
        }

        private int _FullScan_5M = 0;
        [DataMember(Order = 20)]
        public int FullScan_5M
        {
            get { return _FullScan_5M; }
            set { _FullScan_5M = value; }
        }

        private int _FullScan_10M = 0;
        [DataMember(Order = 21)]
        public int FullScan_10M
        {
            get { return _FullScan_10M; }
            set { _FullScan_10M = value; }
        }

        private int _FullScan_20M = 0;
        [DataMember(Order = 22)]
        public int FullScan_20M
        {
            get { return _FullScan_20M; }
            set { _FullScan_20M = value; }
        }

        private int _FullScan_50M = 0;
        [DataMember(Order = 23)]
        public int FullScan_50M
        {
            get { return _FullScan_50M; }
            set { _FullScan_50M = value; }
        }

        private int _FullScan_100M = 0;
        [DataMember(Order = 24)]
        public int FullScan_100M
        {
            get { return _FullScan_100M; }
            set { _FullScan_100M = value; }
        }

        private int _FullScan_200M = 0;
        [DataMember(Order = 25)]
        public int FullScan_200M
        {
            get { return _FullScan_200M; }
            set { _FullScan_200M = value; }
        }

        private int _FullScan_500M = 0;
        [DataMember(Order = 26)]
        public int FullScan_500M
        {
            get { return _FullScan_500M; }
            set { _FullScan_500M = value; }
        }

        /// <summary>
        /// Zeroed by reset, unlike its Active and InActive counterparts at Order 38 and Order 27.
        /// </summary>
        private long _FullScan_GrandTotalTallanorTestingSize = 0;
        [DataMember(Order = 27)]
        public long FullScan_GrandTotalTallanorTestingSize
        {
            get { return _FullScan_GrandTotalTallanorTestingSize; }
            set { _FullScan_GrandTotalTallanorTestingSize = value; }
        }

        /// <summary>
        /// The scan size and the three record counters below are per-scan values that reset sets
        /// back to zero.
        /// </summary>
        private long _FullScan_ScanSize = 0;
        [DataMember(Order = 28)]
        public long FullScan_ScanSize
        {
            get { return _FullScan_ScanSize; }
            set { _FullScan_ScanSize = value; }
        }

        private long _FullScan_RecordCount = 0;
        [DataMember(Order = 29)]
        public long FullScan_RecordCount
        {
            get { return _FullScan_RecordCount; }
            set { _FullScan_RecordCount = value; }
        }

        private long _FullScan_RecordExceptionCount = 0;
        [DataMember(Order = 30)]
        public long FullScan_RecordExceptionCount
        {
            get { return _FullScan_RecordExceptionCount; }
            set { _FullScan_RecordExceptionCount = value; }
        }

        private long _FullScan_RecordPathTrimCount = 0;
        [DataMember(Order = 31)]
        public long FullScan_RecordPathTrimCount
        {
            get { return _FullScan_RecordPathTrimCount; }
            set { _FullScan_RecordPathTrimCount = value; }
        }

        private long _FullScan_NonTallanorBasedFile = 0;
        [DataMember(Order = 32)]
        public long FullScan_NonTallanorBasedFile
        {
            get { return _FullScan_NonTallanorBasedFile; }
            set { _FullScan_NonTallanorBasedFile = value; }
        }

        /// <summary>
        /// Counts per suffix string, filled only through AddSuffix; the default comparer is
        /// case-sensitive, so ".TXT" and ".txt" get separate entries.
        /// </summary>
        private Dictionary<String, int> _SuffixMap = new Dictionary<String, int>();
        [DataMember(Order = 33)]
        public List<String> SuffixMap
        {
            // Builds a new list on each read, one "key = count" string per entry in the
            // dictionary's enumeration order; after AddSuffix(".txt") twice and AddSuffix(null)
            // once it holds ".txt = 2" and "(no-suffix) = 1".
            get
            {
                List<String> l = new List<string>();
                foreach (String key in _SuffixMap.Keys)
                {
                    l.Add(key + " = " + _SuffixMap[key]);
                }
                return l;
            }
            // Discards incoming values, so the tally is serialized out but never read back, and a
            // deserialized object starts with an empty map.
            set { }
        }

        /// <summary>
        /// DataContractSerializer creates objects without running constructors or field
        /// initializers, so without this hook _SuffixMap would be null after deserialization and
        /// both the SuffixMap getter and AddSuffix would throw NullReferenceException.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializingSuffixMap(StreamingContext context)
        {
            _SuffixMap = new Dictionary<String, int>();
        }

        private bool _FullScan_ScanFileEtag = false;
        /// <summary>
        /// Shares Order 33 with SuffixMap; name sorting writes FullScan_ScanFileEtag first.
        /// </summary>
        [DataMember(Order=33)]
        public bool FullScan_ScanFileEtag
        {
            get
            {
                return _FullScan_ScanFileEtag;
            }
            set
            {
                _FullScan_ScanFileEtag = value;
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null on construction.
        /// </summary>
        private string _errmsg = "";

        [DataMember(Order=34)]
        public string FullScan_ErrMsg
        {
            get
            {
                return _errmsg;
            }
            set
            {
                _errmsg = value;
            }
        }

        /// <summary>
        /// The active, inactive and unknown size totals are not touched by reset.
        /// </summary>
        private long _ActiveGrandTotalSize = 0;
        [DataMember(Order=35)]
        public long FullScan_ActiveGrandTotalSize
        {
            get
            {
                return _ActiveGrandTotalSize;
            }

            set
            {
                _ActiveGrandTotalSize = value;
            }
        }


        private long _InActiveGrandTotalSize = 0;
        [DataMember(Order=36)]
        public long FullScan_InActiveGrandTotalSize
        {
            get
            {
                return _InActiveGrandTotalSize;
            }

            set
            {
                _InActiveGrandTotalSize = value;
            }
        }

        private long _UnknownGrandTotalSize = 0;
        [DataMember(Order = 37)]
        public long FullScan_UnknownGrandTotalSize
        {
            get
            {
                return _UnknownGrandTotalSize;
            }

            set
            {
                _UnknownGrandTotalSize = value;
            }
        }


        private long _FullScan_GrandTotalTallanorTestingSize_Active = 0;
        [DataMember(Order = 38)]
        public long FullScan_GrandTotalTallanorTestingSizeActive
        {
            get { return _FullScan_GrandTotalTallanorTestingSize_Active; }
            set { _FullScan_GrandTotalTallanorTestingSize_Active = value; }
        }


        private long _FullScan_GrandTotalTallanorTestingSize_InActive = 0;
        /// <summary>
        /// Shares Order 27 with FullScan_GrandTotalTallanorTestingSize; members with equal order are
        /// sorted by name.
        /// </summary>
        [DataMember(Order=27)]
        public long FullScan_GrandTotalTallanorTestingSizeInActive
        {
            get { return _FullScan_GrandTotalTallanorTestingSize_InActive; }
            set { _FullScan_GrandTotalTallanorTestingSize_InActive = value; }
        }


        #endregion

        /// <summary>
        /// Zeroes the twelve bucket counters, the testing-size total, the scan size and the record
        /// counters; grand totals, active/inactive/unknown sizes, domain counters, timestamps,
        /// stage, flags, error message and the suffix tally keep their values, so a full restart
        /// needs those cleared separately.
        /// </summary>
        public void reset()
        {
            _FullScan_100K = 0;
            _FullScan_200K = 0;
            _FullScan_500K = 0;
            _FullScan_1M = 0;
            _FullScan_2M = 0;
            _FullScan_5M = 0;
            _FullScan_10M = 0;
            _FullScan_20M = 0;
            _FullScan_50M = 0;
            _FullScan_100M = 0;
            _FullScan_200M = 0;
            _FullScan_500M = 0;
            _FullScan_GrandTotalTallanorTestingSize = 0;
            _FullScan_ScanSize = 0;
            _FullScan_RecordCount = 0;
            _FullScan_RecordExceptionCount = 0;
            _FullScan_RecordPathTrimCount = 0;
            _FullScan_NonTallanorBasedFile = 0;
        }

        /// <summary>
        /// A null or empty suffix is counted under "(no-suffix)"; otherwise the first occurrence
        /// stores 1 and each repeat adds one, e.g. ".log", ".log", "" gives .log = 2 and
        /// (no-suffix) = 1.
        /// </summary>
        public void AddSuffix(String s)
        {
            if (String.IsNullOrEmpty(s))
            {
                s = "(no-suffix)";
            }

            // The ++ on the indexer reads the key first and would throw KeyNotFoundException for a
            // missing key, hence this check before incrementing.
            if (_SuffixMap.ContainsKey(s))
            {
                _SuffixMap[s]++;
            }
            else
            {
                _SuffixMap[s] = 1;
            }
        }
    }
}
