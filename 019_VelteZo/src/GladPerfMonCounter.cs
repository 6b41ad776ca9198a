/*
 * Keeps request statistics for one named counter. Each BeginRequest is meant to be paired with an
 * EndRequest, which together maintain an in-flight count, a completed count and a running average
 * time, all updated under a lock on the instance. The values are exposed as data contract members,
 * and their setters write the fields without locking.
 */
using System;

namespace VelteZo
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public class GladPerfMonCounter
    {
        private string _Name = "";
        private Int64 _currentRequestCount = 0;
        private Int64 _totalRequest = 0;
        private Int64 _requestTime = 0;

        public GladPerfMonCounter(string n)
        {
            this.Name = n;
        }

        public void BeginRequest()
        {
            lock (this)
            {
                _currentRequestCount++;
            }
        }

        public void EndRequest(Int64 reqTime)
        {
            lock (this)
            {
                // Rebuilds the previous total time as count times average and adds the new time;
                // for example, an average of 10 over 2 requests plus 16 gives 36, then 36/3 = 12.
                Int64 g = (_totalRequest * _requestTime) + reqTime;
                _currentRequestCount--;
                _totalRequest++;
                // Divides by the count incremented just above, so the divisor is at least 1;
                // integer division truncates any remainder.
                _requestTime = g / _totalRequest;
            }
        }

        [DataMember()]
        public string Name
        {
            set
            {
                _Name = value;
            }
            get
            {
                return _Name;
            }
        }

        [DataMember()]
        public Int64 CurrentRequest
        {
            set
            {
                _currentRequestCount = value;
            }
            get
            {
                return _currentRequestCount;
            }
        }

        [DataMember()]
        public Int64 TotalRequest
        {
            set
            {
                _totalRequest = value;
            }
            get
            {
                return _totalRequest;
            }
        }

        [DataMember()]
        public Int64 RequestTime
        {
            set
            {
                _requestTime = value;
            }
            get
            {
                return _requestTime;
            }
        }
    }
}
