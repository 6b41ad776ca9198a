/*
 * Reports request counts, queue lengths, pending requests, a client count and a request time for
 * one node, as long DataMember properties. FromXML lets the base Result read the node first and
 * then fills only RequestCount, TotalRequestCount and RequestTime from XML. The other four
 * counters are not read there and stay 0 unless set in code.
 */
using System;
using System.Xml;

namespace user
{
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "")]
    public class NodePerformanceResult : Result
    {
        private long _RequestCount;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 0)]
        public long RequestCount
        {
            get
            {
                return _RequestCount;
            }
            set
            {
                _RequestCount = value;
            }
        }

        private long _TotalRequestCount;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 1)]
        public long TotalRequestCount
        {
            get
            {
                return _TotalRequestCount;
            }
            set
            {
                _TotalRequestCount = value;
            }
        }

        private long _FireChangesQueueLength;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 2)]
        public long FireChangesQueueLength
        {
            get
            {
                return _FireChangesQueueLength;
            }
            set
            {
                _FireChangesQueueLength = value;
            }
        }

        private long _PendingCompleteNodeRequests;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 3)]
        public long PendingCompleteNodeRequests
        {
            get
            {
                return _PendingCompleteNodeRequests;
            }
            set
            {
                _PendingCompleteNodeRequests = value;
            }
        }

        private long _PendingNodeRequests;
        /// <summary>
        /// PendingNodeRequests shares Order 3 with PendingCompleteNodeRequests, so the data
        /// contract serializer writes the two alphabetically by name.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order = 3)]
        public long PendingNodeRequests
        {
            get
            {
                return _PendingNodeRequests;
            }
            set
            {
                _PendingNodeRequests = value;
            }
        }

        private long _PollStatusQueueLength;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 4)]
        public long PollStatusQueueLength
        {
            get
            {
                return _PollStatusQueueLength;
            }
            set
            {
                _PollStatusQueueLength = value;
            }
        }

        private long _RegisteredClientCount;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 5)]
        public long RegisteredClientCount
        {
            get
            {
                return _RegisteredClientCount;
            }
            set
            {
                _RegisteredClientCount = value;
            }
        }

        private long _RequestTime;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 6)]
        public long RequestTime
        {
            get
            {
                return _RequestTime;
            }
            set
            {
                _RequestTime = value;
            }
        }


        /// <summary>
        /// Each counter is looked up with an XPath that starts with //. That searches the whole
        /// document owning node from its root, not only the subtree under node, and the first match
        /// is used when there are several.
        /// </summary>
        public override void FromXML(XmlNode node)
        {
            base.FromXML(node);

            string xpath = string.Empty;

            xpath = "//RequestCount";
            // SelectNodes runs twice for each counter, once for the count test and once to read
            // the first item. A value that long.Parse rejects, such as "12.5" or plain text,
            // throws inside the try and leaves the counter unchanged.
            if (node.SelectNodes(xpath).Count > 0)
            {
                try
                {
                    // For example, <RequestCount>42</RequestCount> sets RequestCount to 42. Text
                    // such as " 42 " also parses, because long.Parse accepts leading and trailing
                    // white space by default.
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
}
