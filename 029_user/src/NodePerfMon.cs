/*
 * Data contracts for reporting per-node performance figures. NodePerfMonResult extends Result with
 * a list of NodePerfMon, and each NodePerfMon carries thirteen string counters. Namespace "" puts
 * the elements in no XML namespace, and the DataMember Order values fix the serialized element
 * order from 0 to 12. DataContractSerializer only writes members marked DataMember, so the public
 * m_ fields and LastReport are not sent.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace user
{
    /// <summary>
    /// DataContractSerializer writes the members of the base type Result before PerfMonCounters.
    /// </summary>
    [DataContract(Namespace = "")]
    public class NodePerfMonResult : Result
    {
        /// <summary>
        /// Starts null, so a result whose list was never set serializes PerfMonCounters as nil
        /// rather than as an empty list.
        /// </summary>
        private List<NodePerfMon> m_PerfMon;
        [DataMember(Order = 0)]
        public List<NodePerfMon> PerfMonCounters
        {
            get { return m_PerfMon; }
            set { m_PerfMon = value; }
        }

    }
     [DataContract(Namespace = "")]
	public class NodePerfMon
    {
        //
        //  warning, the property on top of each other must match name
        //
        public string m_LastReportStr = "";
        /// <summary>
        /// Not a DataMember, so it is never serialized; receivers only get LastReportStr, which is
        /// set independently of this field.
        /// </summary>
        public DateTime LastReport;
        [DataMember(Order = 0)]
        public string   LastReportStr
        {
            get{ return m_LastReportStr;}
            set { m_LastReportStr = value; }
        }
        public string m_CPU = "";
        [DataMember(Order = 1)]
        public string CPU
        {
            get{ return m_CPU;}
            set{ m_CPU = value;}
        }
        public string m_RequestTime = "";
        [DataMember(Order = 2)]
        public string   RequestTime
        {
            get{ return m_RequestTime;}
            set { m_RequestTime = value; }
        }
        public string m_Requests = "";
        [DataMember(Order = 3)]
        public string   Requests
        {
            get{ return m_Requests;}
            set { m_Requests = value; }
        }
        public string m_TotalRequests = "";
        [DataMember(Order = 4)]
        public string   TotalRequests
        {
            get{ return m_TotalRequests;}
            set { m_TotalRequests = value; }
        }
        public string m_NodeName = "";
        [DataMember(Order = 5)]
        public string   NodeName
        {
            get{ return m_NodeName;}
            set { m_NodeName = value; }
        }

        /// <summary>
        /// From here on the backing fields have no initializer, so these counters are null until
        /// set, unlike the earlier ones that start as empty strings.
        /// </summary>
        private string m_ChangeNotificationQLength;
        [DataMember(Order = 6)]
        public string ChangeNotificationQLength
        {
            get
            {
                return m_ChangeNotificationQLength;
            }
            set
            {
                m_ChangeNotificationQLength = value;
            }
        }

        private string m_PendingCompleteNodeRequests;

        /// <summary>
        /// The contract name comes from the property name PendingCompleteNodeRequestsLength; the
        /// differing backing field name does not affect serialization.
        /// </summary>
        [DataMember(Order=7)]
        public string PendingCompleteNodeRequestsLength
        {
            get
            {
                return m_PendingCompleteNodeRequests;
            }
            set
            {
                m_PendingCompleteNodeRequests = value;
            }
        }

        private string m_PendingNodeRequests;

        [DataMember(Order=8)]
        public string PendingNodeRequests
        {
            get
            {
                return m_PendingNodeRequests;
            }
            set
            {
                m_PendingNodeRequests = value;
            }
        }

        private string m_PollStatusQueueLength;

        [DataMember(Order=9)]
        public string PollStatusQueueLength
        {
            get
            {
                return m_PollStatusQueueLength;
            }
            set
            {
                m_PollStatusQueueLength = value;
            }
        }

        private string m_RegisteredClientCount;

        [DataMember(Order=10)]
        public string RegisteredClientCount
        {
            get
            {
                return m_RegisteredClientCount;
            }
            set
            {
                m_RegisteredClientCount = value;
            }
        }

        private string m_PendingDirRequestInHighPriorityQueue;
        /// <summary>
        /// Orders 11 and 12 place the high- and low-priority queue counters last. Changing an Order
        /// value or a property name changes the serialized format that readers expect.
        /// </summary>
        [DataMember(Order = 11)]
        public string PendingDirRequestInHighPriorityQueue
        {
            get
            {
                return m_PendingDirRequestInHighPriorityQueue;
            }
            set
            {
                m_PendingDirRequestInHighPriorityQueue = value;
            }
        }

        private string m_PendingDirRequestInLowPriorityQueue;
        [DataMember(Order = 12)]
        public string PendingDirRequestInLowPriorityQueue
        {
            get
            {
                return m_PendingDirRequestInLowPriorityQueue;
            }
            set
            {
                m_PendingDirRequestInLowPriorityQueue = value;
            }
        }
        


	}
}
