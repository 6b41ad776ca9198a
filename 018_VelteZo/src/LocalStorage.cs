/*
 * Holds plain data for cloud calls: an instance's status and usage counters, the bookkeeping for
 * one outstanding request, and a return code paired with a response body. None of these types lock
 * their fields or check values, so callers must do both.
 */
using System;
using System.Security.Cryptography;
using System.Threading;

namespace VelteZo
{
    public class GladInstanceInfo
    { 
        private CloudNodeStatus m_Status;
        public CloudNodeStatus Status
        {
           get { return m_Status; }
           set { m_Status = value; }
        }

        private long m_BandwithUsage;
        public long BandwithUsage
        {
            get { return m_BandwithUsage; }
            set { m_BandwithUsage = value; }
        }

        private long m_CallCount;

        public long CallCount
        {
            get { return m_CallCount; }
            set { m_CallCount = value; }
        }
    }

    public class PendingRequest
    {
        public GladResponseCallBack Callback;

        public int PacketId = 0;
        public int Index = 0;
        public ManualResetEvent  WaitEvent = null;

        /// <summary>
        /// Starts as RESULT_TIMEOUT, so a request whose result is never filled in reads as timed
        /// out.
        /// </summary>
        public CloudRetCode RetCode = CloudRetCode.RESULT_TIMEOUT;
        public byte[] Resp = null;

        public GladCloudNode Node = null;

        public GetStream m_GetStream = null;
        /// <summary>
        /// Environment.TickCount counts milliseconds and wraps to negative after about 24.9 days,
        /// so compare ages by subtracting tick values rather than by ordering them.
        /// </summary>
        public int LastActiveTime = Environment.TickCount;

        public PendingRequest(int p, int i, ManualResetEvent e)
        {
            PacketId = p;
            Index = i;
            WaitEvent = e;
            LastActiveTime = Environment.TickCount;
        }
    }

    public class GladCloudResponse
    {
        public CloudRetCode RetCode = CloudRetCode.RESULT_SUCCESS;
        public byte[] ResponseBody = null;
        public GetStream m_GetStream = null; 

        public GladCloudResponse(CloudRetCode s, byte[] c)
        {
            RetCode = s;
            ResponseBody = c; // no copy yet 
        }
    }
}
