/*
 * Keeps the counters and times of a full scan as a data contract: run and live-thread flags,
 * start, finish and heartbeat times, stage and loop count, domain and user counters, file,
 * directory and size totals, counts per size bucket, per-suffix file counts and an error message.
 * Callers update most values through plain setters, call reset to zero the bucket and record
 * counters, and pass each file's suffix to AddSuffix. FullScan_LastDuration and the SuffixMap text
 * list are derived when read rather than stored. Several members share an Order value, and the
 * data contract serializer then sorts those members by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    [DataContract(Namespace = "")]
    public class QuotaFullScanStatus
    {
        bool _FullScanShallRun=true;

        /// <summary>
        /// All four DateTime fields take the construction time, so FullScan_LastDuration reads
        /// close to zero until start and finish are set.
        /// </summary>
        DateTime _FullScan_LastStart=DateTime.Now;

        DateTime _FullScan_LastFinish = DateTime.Now;


        /// <summary>
        /// Read and written only through FullScan_TotalDomains; no member exposes it under a users
        /// name.
        /// </summary>
        int _FullScan_TotalUsers = 0;

        int _FullScan_WorkOnUser = 0;


        DateTime _FullScan_HeartBeat = DateTime.Now;

        bool _LiveThread = false;


        int _FullScan_TotalNormalUser = 0;

        CurrentStage _stage = CurrentStage.NotStart;
        int _loopcount = 0;

        /// <summary>
        /// Set only here; the BornDate setter drops incoming values, so this field keeps the value
        /// it already holds.
        /// </summary>
        DateTime _borndate = DateTime.Now;

        int _FullScan_TotalDomainHasActivities = 0;

        
        int _FolderScan_WorkOnDomain = 0;


        /// <summary>
        /// The grand totals of files, directories and size are not touched by reset and carry over
        /// between calls to it.
        /// </summary>
        long _FullScan_GrandTotalFile = 0;
        long _FullScan_GrandTotalDir = 0;

        long _FullScan_GrandTotalSize = 0;


        /// <summary>
        /// Twelve bucket counters named from 100K to 500M; reset sets all twelve to zero.
        /// </summary>
        int _FullScan_100K = 0;
        int _FullScan_200K = 0;
        int _FullScan_500K = 0;
        int _FullScan_1M = 0;

        int _FullScan_2M = 0;
        int _FullScan_5M = 0;
        int _FullScan_10M = 0;
        int _FullScan_20M = 0;

        int _FullScan_50M = 0;
        int _FullScan_100M = 0;
        int _FullScan_200M = 0;
        int _FullScan_500M = 0;

        long _FullScan_GrandTotalTallanorTestingSize = 0;

        long _FullScan_ScanSize = 0;

        long _FullScan_RecordCount = 0;
        long _FullScan_RecordExceptionCount = 0;

        long _FullScan_RecordPathTrimCount = 0;
        long _FullScan_NonTallanorBasedFile = 0;

        bool _FullScan_ScanFileEtag = false;

        /// <summary>
        /// Keys use the default case-sensitive string comparison, so "JPG" and "jpg" are counted
        /// separately.
        /// </summary>
        Dictionary<String, int> _SuffixMap = new Dictionary<string, int>();

        String _errmsg = "";

        /// <summary>
        /// These five size totals, including the two per-state testing sizes below, are also
        /// outside reset.
        /// </summary>
        long _ActiveGrandTotalSize = 0;
        long _InActiveGrandTotalSize = 0;
        long _UnknownGrandTotalSize = 0;

        long _FullScan_GrandTotalTallanorTestingSize_Active = 0;
        long _FullScan_GrandTotalTallanorTestingSize_InActive = 0;


        [DataMember(Order = 0)]
        public bool FullScanShallRun { get { return _FullScanShallRun; } set { _FullScanShallRun = value; } }

        [DataMember(Order = 1)]
        public DateTime FullScan_LastStart { get { return _FullScan_LastStart; } set { _FullScan_LastStart = value; } }

        [DataMember(Order = 2)]
        public DateTime FullScan_LastFinish { get { return _FullScan_LastFinish; } set { _FullScan_LastFinish = value; } }

        /// <summary>
        /// Not a data member, so it is never serialized; it goes negative when LastStart is later
        /// than LastFinish, e.g. a start at 10:30 with the earlier finish at 10:00 gives minus 30
        /// minutes.
        /// </summary>
        public TimeSpan FullScan_LastDuration
        {            
            get 
            {
                return FullScan_LastFinish.Subtract(FullScan_LastStart);
            }
        }

        [DataMember(Order = 3)]
        public int FullScan_TotalDomains { get { return _FullScan_TotalUsers; } set { _FullScan_TotalUsers = value; } }

        [DataMember(Order = 4)]
        public int FullScan_TotalNormalUser { get { return _FullScan_TotalNormalUser; } set { _FullScan_TotalNormalUser = value; } }

        /// <summary>
        /// Shares Order 4 with FullScan_TotalNormalUser, so sorting by name puts
        /// FullScan_TotalNormalUser first.
        /// </summary>
        [DataMember(Order = 4)]
        public int FullScan_WorkOnUser { get { return _FullScan_WorkOnUser; } set { _FullScan_WorkOnUser = value; } }

        [DataMember(Order = 5)]
        public DateTime FullScan_HeartBeat { get { return _FullScan_HeartBeat; } set { _FullScan_HeartBeat = value; } }

        
        [DataMember(Order = 6)]
        public bool FullScan_LiveThread { get { return _LiveThread; } set { _LiveThread = value; } }

        /// <summary>
        /// Shares Order 6 with FullScan_LiveThread, which sorts first by name.
        /// </summary>
        [DataMember(Order = 6)]
        public CurrentStage ScanStage { get { return _stage; } set { _stage = value; } }

        [DataMember(Order = 7)]
        public int LoopCount { get { return _loopcount; } set { _loopcount = value; } }

        /// <summary>
        /// The getter always returns the construction time; anything assigned is discarded.
        /// </summary>
        [DataMember(Order = 8)]
        public DateTime BornDate
        {
            get
            {
                return _borndate;
            }
            set
            {
            }
        }


        [DataMember(Order = 9)]
        public int FolderScan_TotalDomainHasActivities { get { return _FullScan_TotalDomainHasActivities; } set { _FullScan_TotalDomainHasActivities = value; } }


        [DataMember(Order = 10)]
        public int FolderScan_WorkOnDomain { get { return _FolderScan_WorkOnDomain; } set { _FolderScan_WorkOnDomain = value; } }

        [DataMember(Order = 11)]
        public long FullScan_GrandTotalFile { get { return _FullScan_GrandTotalFile; } set { _FullScan_GrandTotalFile = value; } }


        [DataMember(Order = 12)]
        public long FullScan_GrandTotalDir { get { return _FullScan_GrandTotalDir; } set { _FullScan_GrandTotalDir = value; } }

        [DataMember(Order = 13)]
        public long FullScan_GrandTotalSize { get { return _FullScan_GrandTotalSize; } set { _FullScan_GrandTotalSize = value; } }
        
        [DataMember(Order = 15)]
        public int FullScan_100K { get { return _FullScan_100K; } set { _FullScan_100K = value; } }

        [DataMember(Order = 16)]
        public int FullScan_200K { get { return _FullScan_200K; } set { _FullScan_200K = value; } }

        [DataMember(Order = 17)]
        public int FullScan_500K { get { return _FullScan_500K; } set { _FullScan_500K = value; } }

        [DataMember(Order = 18)]
        public int FullScan_1M { get { return _FullScan_1M; } set { _FullScan_1M = value; } }

        [DataMember(Order = 19)]
        public int FullScan_2M { get { return _FullScan_2M; } set { _FullScan_2M = value; } }

        [DataMember(Order = 20)]
        public int FullScan_5M { get { return _FullScan_5M; } set { _FullScan_5M = value; } }

        [DataMember(Order = 21)]
        public int FullScan_10M { get { return _FullScan_10M; } set { _FullScan_10M = value; } }

        [DataMember(Order = 22)]
        public int FullScan_20M { get { return _FullScan_20M; } set { _FullScan_20M = value; } }

        [DataMember(Order = 23)]
        public int FullScan_50M { get { return _FullScan_50M; } set { _FullScan_50M = value; } }

        [DataMember(Order = 24)]
        public int FullScan_100M { get { return _FullScan_100M; } set { _FullScan_100M = value; } }

        [DataMember(Order = 25)]
        public int FullScan_200M { get { return _FullScan_200M; } set { _FullScan_200M = value; } }

        [DataMember(Order = 26)]
        public int FullScan_500M { get { return _FullScan_500M; } set { _FullScan_500M = value; } }

        [DataMember(Order = 27)]
        public long FullScan_GrandTotalTallanorTestingSize { get { return _FullScan_GrandTotalTallanorTestingSize; } set { _FullScan_GrandTotalTallanorTestingSize = value; } }
        
        [DataMember(Order = 28)]
        public long FullScan_ScanSize { get { return _FullScan_ScanSize; } set { _FullScan_ScanSize = value; } }

        [DataMember(Order = 29)]
        public long FullScan_RecordCount { get { return _FullScan_RecordCount; } set { _FullScan_RecordCount = value; } }

        [DataMember(Order = 30)]
        public long FullScan_RecordExceptionCount { get { return _FullScan_RecordExceptionCount; } set { _FullScan_RecordExceptionCount = value; } }

        [DataMember(Order = 31)]
        public long FullScan_RecordPathTrimCount { get { return _FullScan_RecordPathTrimCount; } set { _FullScan_RecordPathTrimCount = value; } }

        [DataMember(Order = 32)]
        public long FullScan_NonTallanorBasedFile { get { return _FullScan_NonTallanorBasedFile; } set { _FullScan_NonTallanorBasedFile = value; } }

        /// <summary>
        /// Builds a new list on every read with one "suffix = count" string per entry, in
        /// dictionary order, e.g. two AddSuffix("jpg") calls and one AddSuffix(null) give "jpg = 2"
        /// and "(no-suffix) = 1"; the setter drops incoming lists, so the counts exist only in the
        /// dictionary.
        /// </summary>
        [DataMember(Order = 33)]
        public List<String> SuffixMap
        {
            get
            {
                List<String> r = new List<string>();
                foreach (String s in _SuffixMap.Keys)
                {
                    r.Add(s + " = " + _SuffixMap[s]);
                }
                return r;
            }
            set
            {
            }
        }


        /// <summary>
        /// Shares Order 33 with SuffixMap and sorts ahead of it by name.
        /// </summary>
        [DataMember(Order = 33)]
        public bool FullScan_ScanFileEtag { get { return _FullScan_ScanFileEtag; } set { _FullScan_ScanFileEtag = value; } }
        

        [DataMember(Order = 34)]
        public String FullScan_ErrMsg { get { return _errmsg; } set { _errmsg = value; } }


        [DataMember(Order = 35)]
        public long FullScan_ActiveGrandTotalSize { get { return _ActiveGrandTotalSize; } set { _ActiveGrandTotalSize = value; } }


        [DataMember(Order = 36)]
        public long FullScan_InActiveGrandTotalSize { get { return _InActiveGrandTotalSize; } set { _InActiveGrandTotalSize = value; } }


        [DataMember(Order = 37)]
        public long FullScan_UnknownGrandTotalSize { get { return _UnknownGrandTotalSize; } set { _UnknownGrandTotalSize = value; } }

        [DataMember(Order = 38)]
        public long FullScan_GrandTotalTallanorTestingSizeActive { get { return _FullScan_GrandTotalTallanorTestingSize_Active; } set { _FullScan_GrandTotalTallanorTestingSize_Active = value; } }

        /// <summary>
        /// Order 27 is also used by FullScan_GrandTotalTallanorTestingSize.
        /// </summary>
        [DataMember(Order = 27)]
        public long FullScan_GrandTotalTallanorTestingSizeInActive { get { return _FullScan_GrandTotalTallanorTestingSize_InActive; } set { _FullScan_GrandTotalTallanorTestingSize_InActive = value; } }

        /// <summary>
        /// Zeroes the twelve bucket counters, the testing size, the scan size and the four record
        /// counters; grand totals, active, inactive and unknown sizes, suffix counts, flags, stage,
        /// loop count and error message keep their values.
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
        /// Adds one to the count for the given suffix, creating the entry with 1 on first sight,
        /// e.g. "pdf" three times gives a count of 3.
        /// </summary>
        public void AddSuffix(String s)
        {
            // Null and empty suffixes are counted together under one shared "(no-suffix)" key.
            if (String.IsNullOrEmpty(s))
                s = "(no-suffix)";

            if (_SuffixMap.ContainsKey(s))
            {
                _SuffixMap[s] = _SuffixMap[s] + 1;
            }
            else
            {
                _SuffixMap[s] = 1;
            }
        }
    }//end
}
