/*
 * Manages one TCP-connected node by reading packets asynchronously and matching replies to
 * requests waiting in a 32-slot table. Each packet is a 16-byte header followed by an optional
 * body. Initialize starts a receive chain that runs from OnReceiveHdrData through
 * OnReceiveContentData to ProcessCmd, which handles the packet and arms the next header read.
 * Requesting threads take a slot with a fresh packet id, send under a writer lock, and then wait
 * on the slot's event or use a callback; HandleResponse fills the slot from the receive thread.
 * Receive failures close the client and unregister the node only if it had registered.
 */
using System;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text;

namespace VelteZo
{
    class GladCloudNodeTCP : GladCloudNode
    {
        /// <summary>
        /// Size of the request slot table, so at most 32 requests can await replies on this node at
        /// once.
        /// </summary>
        const int m_MaxPendingRequest = 32;

        private TcpClient m_TCPClient = null;
        private string m_NodeId = null;
        private GladCloudNodeMgr m_CloudNodeMgr = null;
        /// <summary>
        /// Body of the packet being received, or null when the header announced an empty body; it
        /// is handed as-is to HandleNodeConnect or to the matching pending request.
        /// </summary>
        private byte[] m_ReadBuffer = null;
        /// <summary>
        /// Moves to WAIT_FOR_ID in Initialize, to CONNECTED once a connect packet with at least
        /// three fields arrives, and to LINK_BROKEN after socket failures.
        /// </summary>
        private CloudNodeStatus m_CloudStatus = CloudNodeStatus.NODE_STATUS_NONE;
        private string m_NodeName = "Unknown";
        private string m_UserId = "Unknown";
        private string m_Token = "";
        private bool m_SupportADS = false;

        /// <summary>
        /// These four fields hold the last decoded header; ProcessCmd and the handlers read them,
        /// so they are valid only until the next header is decoded.
        /// </summary>
        int m_ContentSize = 0;
        int m_PacketId = 0;
        CloudCommand m_PacketCmd = CloudCommand.CMD_NULL;
        CloudRetCode m_ResponseCode = CloudRetCode.RESULT_SUCCESS;

        /// <summary>
        /// Serializes SendCmd so that whole packets from different threads never interleave on the
        /// socket.
        /// </summary>
        ReaderWriterLock m_Lock = new ReaderWriterLock();

        /// <summary>
        /// Milliseconds without incoming data after which Ping sends a ping.
        /// </summary>
        int m_IdleTimeOut = 90000;
        /// <summary>
        /// Milliseconds a requester waits for a reply; AllocateRequestPacketId forces slots idle
        /// for twice this long to time out.
        /// </summary>
        int m_ReponseTime = 120000;

        // For receive
        int m_RecvHdrSize = 0;
        /// <summary>
        /// A socket receive may return fewer bytes than asked, so the callbacks keep reading until
        /// these counters reach 16 and m_ContentSize.
        /// </summary>
        int m_RecvContentSize = 0;

        /// <summary>
        /// Set from the fifth connect field or from a ping's response code.
        /// </summary>
        bool m_Synced = false;

        // For Send
        ManualResetEvent[] m_OutStandingRequestEvents = new ManualResetEvent[m_MaxPendingRequest];
        /// <summary>
        /// Packet id held by each slot. Index j here, in m_OutStandingRequestEvents and in
        /// m_PendingRequests refers to the same request.
        /// </summary>
        int[] m_PendingPacketIds = new int[m_MaxPendingRequest];
        /// <summary>
        /// Starts at 1 and only grows, so no request gets id 0; the response and abort handlers
        /// never match id 0.
        /// </summary>
        private int m_NextPacketId = 1;

        PendingRequest[] m_PendingRequests = new PendingRequest[m_MaxPendingRequest];
        /// <summary>
        /// Incremented when a slot is allocated and decremented when it is released.
        /// </summary>
        int m_TotalPendingTaskCount = 0;

        /// <summary>
        /// Updated in each receive callback; Ping compares it with m_IdleTimeOut.
        /// </summary>
        int m_LastMsgTick = Environment.TickCount;
        /// <summary>
        /// Guards the three slot arrays and m_NextPacketId, which are shared by the receive
        /// callbacks and the requesting threads.
        /// </summary>
        private object m_RequestLock = new object();

        string m_LastException = "";

        /// <summary>
        /// Reused for every incoming header.
        /// </summary>
        private byte[] m_PacketHeader = new byte[16];

        /// <summary>
        /// Each byte sent or received counts as 1.3 here, e.g. a 100-byte receive adds 130.
        /// </summary>
        private long m_BandwidthUsage = 0;
        private long m_CallCount = 0;

        /// <summary>
        /// Meter value at the last save; the meter is saved again once usage exceeds this by more
        /// than 16324.
        /// </summary>
        long m_LastBand = 0;

        /// <summary>
        /// Reading does not start here; Initialize must be called to start the receive chain.
        /// </summary>
        public GladCloudNodeTCP(TcpClient Client, GladCloudNodeMgr NodeMgr)
        {
            m_TCPClient = Client;
            m_CloudNodeMgr = NodeMgr;
            m_LastMsgTick = Environment.TickCount;

            for (int i = 0; i < m_MaxPendingRequest; i++)
            {
                m_OutStandingRequestEvents[i] = null;
                m_PendingRequests[i] = null;
            }
        }

        public string NodeId
        {
            get
            {
                return (m_NodeId);
            }
            set
            {
                m_NodeId = value;
            }
        }

        public string NodeName
        {
            get
            {
                return (m_NodeName);
            }
        }

        public long BandwidthUsage
        {
            get
            {
                return (m_BandwidthUsage);
            }
            set
            {
                m_BandwidthUsage = value;
            }
        }

        public long CallCount
        {
            get
            {
                return (m_CallCount);
            }
            set
            {
                m_CallCount = value;
            }
        }

        public string UserId
        {
            get
            {
                return (m_UserId);
            }
            set
            {
                m_UserId = value;
            }
        }

        public string Token
        {
            get
            {
                return (m_Token);
            }
            set
            {
                m_Token = value;
            }
        }

        public bool Synced
        {
            get
            {
                return (m_Synced);
            }
        }

        public bool SupportADS
        {
            get
            {
                return (m_SupportADS);
            }
        }

        public CloudNodeStatus Status
        {
            get
            {
                return (m_CloudStatus);
            }
        }

        /// <summary>
        /// Arms the first 16-byte header read. If the socket throws right away, the link is marked
        /// broken, the client is closed and false is returned.
        /// </summary>
        public bool Initialize()
        {
            m_CloudStatus = CloudNodeStatus.NODE_STATUS_WAIT_FOR_ID;
            try
            {
                // read for node id
                m_RecvHdrSize = 0;
                m_TCPClient.Client.BeginReceive(m_PacketHeader, 0, 16,
                    SocketFlags.None, new AsyncCallback(OnReceiveHdrData), this);

            }
            catch (SocketException )
            {
                m_CloudStatus = CloudNodeStatus.NODE_STATUS_LINK_BROKEN;
                m_TCPClient.Close();
                return(false);
            }
            return (true);
        }

        /// <summary>
        /// Completion of a header read. Once all 16 bytes are in, it decodes four little-endian
        /// 32-bit values: body size, packet id, command and response code. An empty body goes
        /// straight to ProcessCmd; otherwise the body read starts.
        /// </summary>
        public void OnReceiveHdrData(IAsyncResult iar)
        {
            try
            {
                Trace.WriteLine("[LocalStor]["+m_NodeName+"]OnReceiveHdrData");
                m_LastMsgTick = Environment.TickCount;

                int RecvSize = m_TCPClient.Client.EndReceive(iar);
                Trace.WriteLine("[LocalStor]["+m_NodeName+"]OnReceiveHdrData:" + RecvSize);

                // A zero-byte read means the peer closed the connection.
                if (RecvSize <= 0)
                {
                    if (m_CloudStatus == CloudNodeStatus.NODE_STATUS_CONNECTED)
                        m_CloudNodeMgr.UnregisterCloudNode(this);
                    m_TCPClient.Close();
                    return;
                }

                m_RecvHdrSize += RecvSize;
                m_BandwidthUsage += (RecvSize * 13) / 10;

                // Reads the rest of the header into the same buffer at the current offset; after
                // 10 bytes, the next read asks for 6 at offset 10.
                if (m_RecvHdrSize < 16)
                {
                    Trace.WriteLine("[LocalStor]["+m_NodeName+"]OnReceiveHdrData, not completed hdr");
                    m_TCPClient.Client.BeginReceive(m_PacketHeader, m_RecvHdrSize, 16 - m_RecvHdrSize,
                       SocketFlags.None, new AsyncCallback(OnReceiveHdrData), this);
                    return;
                }

                BinaryReader m_Reader = new BinaryReader(new MemoryStream(m_PacketHeader));
                m_ContentSize = (int)m_Reader.ReadUInt32();
                m_PacketId = (int)m_Reader.ReadUInt32();
                m_PacketCmd = (CloudCommand)m_Reader.ReadUInt32();
                m_ResponseCode = (CloudRetCode)m_Reader.ReadUInt32();

                Trace.WriteLine("[LocalStor]["+m_NodeName+"]OnReceiveHdrData: Packetid:" + m_PacketId +
                " Packetcmd:" + m_PacketCmd + " Response:" + m_ResponseCode +
                " Bodysize:" + m_ContentSize);

                // Clears the buffer so that handlers never see the previous packet's body.
                if (m_ContentSize == 0)
                {
                    m_ReadBuffer = null;
                    ProcessCmd();
                    return;
                }

                // Closes the link for sizes that turned negative in the uint-to-int cast or exceed
                // 67108864 bytes (64 MiB), instead of allocating.
                if ((m_ContentSize < 0) || (m_ContentSize > 67108864))
                {
                    if (m_CloudStatus == CloudNodeStatus.NODE_STATUS_CONNECTED)
                        m_CloudNodeMgr.UnregisterCloudNode(this);
                    m_TCPClient.Close();
                    return;
                }

                m_RecvContentSize = 0;
                m_ReadBuffer = new byte[m_ContentSize];
                m_TCPClient.Client.BeginReceive(m_ReadBuffer, 0, m_ContentSize, SocketFlags.None,
                    new AsyncCallback(OnReceiveContentData), this);
            }
            catch (SocketException ex)
            {
                Trace.WriteLine("[LocalStor]["+m_NodeName+"]OnReceiveHdrData: Exception:" + ex.Message);
                if (m_CloudStatus == CloudNodeStatus.NODE_STATUS_CONNECTED)
                    m_CloudNodeMgr.UnregisterCloudNode(this);

                m_CloudStatus = CloudNodeStatus.NODE_STATUS_LINK_BROKEN;
                m_TCPClient.Close();
            }
        }

        /// <summary>
        /// Completion of a body read, which keeps reading until m_ContentSize bytes are in
        /// m_ReadBuffer and then dispatches through ProcessCmd. Unlike the header path, any
        /// exception type closes the link here.
        /// </summary>
        public void OnReceiveContentData(IAsyncResult iar)
        {
            try
            {
                Trace.WriteLine("[LocalStor]["+m_NodeName+"]OnReceiveContentData");
                m_LastMsgTick = Environment.TickCount;

                int RecvSize = m_TCPClient.Client.EndReceive(iar);
                Trace.WriteLine("[LocalStor]["+m_NodeName+"]OnReceiveContentData: recvsize:" + RecvSize);

                if (RecvSize <= 0)
                {
                    if (m_CloudStatus == CloudNodeStatus.NODE_STATUS_CONNECTED)
                        m_CloudNodeMgr.UnregisterCloudNode(this);

                    m_TCPClient.Close();
                    return;
                }

                m_BandwidthUsage += (RecvSize * 13) / 10;
                m_RecvContentSize += RecvSize;

                // With a 1000-byte body and 400 bytes received, the next read asks for 600 at
                // offset 400.
                if (m_RecvContentSize < m_ContentSize)
                {
                   Trace.WriteLine("[LocalStor]["+m_NodeName+"]OnReceiveContentData: recvsize:" + RecvSize + 
                       " expecting:" + m_ContentSize + " Recved:" + m_RecvContentSize);
                   m_TCPClient.Client.BeginReceive(m_ReadBuffer, m_RecvContentSize, m_ContentSize - m_RecvContentSize, SocketFlags.None,
                    new AsyncCallback(OnReceiveContentData), this);
                   return;
                }
                ProcessCmd();
            }
            catch (Exception )
            {
                if (m_CloudStatus == CloudNodeStatus.NODE_STATUS_CONNECTED )
                    m_CloudNodeMgr.UnregisterCloudNode(this);

                m_CloudStatus = CloudNodeStatus.NODE_STATUS_LINK_BROKEN;
                m_TCPClient.Close();
           }
        }

        /// <summary>
        /// Runs on the socket callback thread, so a slow handler delays all further reads. The
        /// receive loop continues only because the header read is armed again after the switch.
        /// </summary>
        private void ProcessCmd()
        {
            Trace.WriteLine("[LocalStor]["+m_NodeName+"]ProcessCmd:" + m_PacketCmd);

            switch (m_PacketCmd)
            {
                case CloudCommand.CMD_NODE_CONNECT:
                    HandleNodeConnect();
                    break;
                case CloudCommand.CMD_RESPONSE:
                    HandleResponse();
                    break;
                case CloudCommand.CMD_ABORT:
                    HandleAbort();
                    break;
                case CloudCommand.CMD_PING:
                    // Saves the meter once usage has grown past the threshold, takes the peer's
                    // sync flag from the response code and echoes a ping.
                    if (m_LastBand + 16324 < m_BandwidthUsage)
                    {
                        m_LastBand = m_BandwidthUsage;
                        m_CloudNodeMgr.SaveNodeMeter(this);
                    }

                    m_Synced = m_ResponseCode != 0;
                    
                    SendCmd(CloudCommand.CMD_PING, 0, CloudRetCode.RESULT_SUCCESS, "\0");
                    break;
                default:
                    break;
            }

            try
            {
                m_RecvHdrSize = 0;
                m_TCPClient.Client.BeginReceive(m_PacketHeader, 0, 16, SocketFlags.None,
                new AsyncCallback(OnReceiveHdrData), this);
            }
            catch (SocketException ex)
            {
                 Trace.WriteLine("[LocalStor]["+m_NodeName+"]ProcessCmd:failed to recv next cmd:" + ex.Message);

                if (m_CloudStatus == CloudNodeStatus.NODE_STATUS_CONNECTED)
                    m_CloudNodeMgr.UnregisterCloudNode(this);

                m_CloudStatus = CloudNodeStatus.NODE_STATUS_LINK_BROKEN;
                m_TCPClient.Close();
            }

        }

        /// <summary>
        /// Used by a requesting thread on timeout: it marks the slot aborted and sets its event.
        /// </summary>
        private void AbortRequest(PendingRequest Req)
        {
            lock (m_RequestLock)
            {
                for (int i = 0; i < m_MaxPendingRequest; i++)
                {
                    if (m_PendingPacketIds[i] == Req.PacketId)
                    {
                        m_PendingRequests[i].RetCode = CloudRetCode.RESULT_ABORTED;
                        m_PendingRequests[i].WaitEvent.Set();
                      
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The peer aborted one of this node's requests; the slot is found by the header's packet
        /// id, which must be non-zero.
        /// </summary>
        private void HandleAbort()
        {
            lock (m_RequestLock)
            {
                for (int i = 0; i < m_MaxPendingRequest; i++)
                {
                    if (m_PacketId != 0 && m_PendingPacketIds[i] == m_PacketId)
                    {
                        m_PendingRequests[i].RetCode = CloudRetCode.RESULT_ABORTED;
                        m_PendingRequests[i].WaitEvent.Set();

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// With a callback, the slot stays allocated and its LastActiveTime is refreshed, so the
        /// requester's timeout loop keeps waiting for more data. Without one, the body is stored
        /// and the event is set. The callback runs while m_RequestLock is held.
        /// </summary>
        private void HandleResponse()
        {
            bool Found = false;

            lock (m_RequestLock)
            {

                for (int i = 0; i < m_MaxPendingRequest; i++)
                {
                    if (m_PacketId != 0 && m_PendingPacketIds[i] == m_PacketId)
                    {
                        Found = true;
                        m_PendingRequests[i].RetCode = m_ResponseCode;
                        m_PendingRequests[i].LastActiveTime = Environment.TickCount;
                       

                        if (m_PendingRequests[i].Callback != null)
                        {
                            m_PendingRequests[i].Callback.OnReceiveData(
                                m_PendingRequests[i], m_ResponseCode, m_ResponseCode, m_ReadBuffer);
                        }
                        else
                        {
                            m_PendingRequests[i].Resp = m_ReadBuffer;                            
                            m_PendingRequests[i].WaitEvent.Set();
                        }

                        break;
                    }
                }
            }
            
            // No slot holds this packet id, so a CMD_ABORT is sent back for it.
            if(Found==false)
            {
                SendCmd(CloudCommand.CMD_ABORT, m_PacketId,
                    CloudRetCode.RESULT_SERVER_ERROR, "Request no longer exist");
            }
        }

        /// <summary>
        /// The connect body is UTF-8 text holding id, token and name, then an optional user id and
        /// optional integer sync and ADS flags. Each CR, LF or NUL splits on its own, so a CR LF
        /// pair yields an empty field between two values.
        /// </summary>
        private void HandleNodeConnect()
        {
            string Cmds = (m_ReadBuffer == null) ? "" : Encoding.UTF8.GetString(m_ReadBuffer);
            char[] seps = { '\r', '\n', '\0' };

            string[] Contents = Cmds.Split(seps);
            Trace.WriteLine("[LocalStor]["+m_NodeName+"]HandleNodeConnect");

            // With fewer than three fields, a 400 response is sent, but the receive loop still
            // goes on.
            if (Contents.Length < 3)
            {
                Trace.WriteLine("[LocalStor]["+m_NodeName+"]HandleNodeConnect:bad reuqest");
                m_CloudStatus = CloudNodeStatus.NODE_STATUS_AUTH_BAD_PARA;
                SendCmd(CloudCommand.CMD_NODE_CONNECT_RESPONSE, 0, CloudRetCode.RESULT_BAD_PARA, "400 Bad Parameter");
            }
            else
            {
                m_NodeId = Contents[0];
                m_CloudStatus = CloudNodeStatus.NODE_STATUS_CONNECTED;
                
                m_Token = Contents[1];
                m_NodeName = Contents[2];

                if ( Contents.Length >=4 )
                    m_UserId = Contents[3];

                // A flag that is not numeric is ignored and leaves the earlier value.
                if (Contents.Length >= 5)
                {
                    try
                    {
                        m_Synced = (int.Parse(Contents[4]) != 0);
                    }
                    catch (Exception) { }
                }

                if (Contents.Length >= 6)
                {
                    try
                    {
                        m_SupportADS = (int.Parse(Contents[5]) != 0);
                    }
                    catch (Exception) { }
                }

               

                // Registration happens before the 200 reply is sent.
                m_CloudNodeMgr.RegisterCloudNode(this);

                Trace.WriteLine("[LocalStor]["+m_NodeName+"]HandleNodeConnect:sending back response");
                SendCmd(CloudCommand.CMD_NODE_CONNECT_RESPONSE, 0, CloudRetCode.RESULT_SUCCESS, "200 Ok");

            }           
        }

        /// <summary>
        /// Builds one buffer holding the 16-byte header, laid out as on receive, followed by the
        /// body, and sends it under the writer lock. On any exception it marks the link broken,
        /// unregisters the node whatever its status, and returns false.
        /// </summary>
        private bool SendCmd(CloudCommand Cmd, int PacketId,CloudRetCode StatusCode, byte[] Content)
        {
            try
            {
                int TotalSize = 16 + Content.Length;
                byte[] SendHeader = new byte[TotalSize];

                BinaryWriter writer = new BinaryWriter(new MemoryStream(SendHeader));
                // Each Write(int) emits 4 little-endian bytes, matching ReadUInt32 on the receive
                // side.
                writer.Write(Content.Length);
                writer.Write(PacketId);
                writer.Write((int)Cmd);
                writer.Write((int)StatusCode);

                if (Content.Length != 0)
                   writer.Write(Content);

                Trace.WriteLine("[LocalStor]["+m_NodeName+"]SendCmd:" + Cmd + " Size:" + TotalSize + " Statuc:" + StatusCode);

               m_Lock.AcquireWriterLock(-1);
               Trace.WriteLine("[LocalStor]["+m_NodeName+"]SendCmd:" + Cmd + " Size:" + TotalSize + " Statuc:" + StatusCode + " Get lock");

               // Waits up to 2000 microseconds for the socket to become writable; Send runs
               // whatever Poll returns.
               m_TCPClient.Client.Poll(2000, SelectMode.SelectWrite);
               Trace.WriteLine("[LocalStor]["+m_NodeName+"]SendCmd:" + Cmd + " Size:" + TotalSize + " Statuc:" + StatusCode + " Get send signal");

                m_TCPClient.Client.Send(SendHeader);

                // Pings and continuations are not counted as calls.
                if (((CloudCommand.CMD_PING != Cmd))
                    && (Cmd != CloudCommand.CMD_CONTINUE))
                    m_CallCount++;

                m_BandwidthUsage += (TotalSize *13)/10;
                m_Lock.ReleaseWriterLock();
            }
            catch (Exception ex)
            {
                if (m_Lock.IsWriterLockHeld)
                    m_Lock.ReleaseWriterLock();

                Trace.WriteLine("[LocalStor]["+m_NodeName+"]SendCmd:" + Cmd +
                    " Statuc:" + StatusCode + " failed:" + ex.Message);
                m_LastException = ex.Message;

                m_CloudStatus = CloudNodeStatus.NODE_STATUS_LINK_BROKEN;
                m_CloudNodeMgr.UnregisterCloudNode(this);
                return (false);
            }
            return (true);

        }

        /// <summary>
        /// Encodes the content as UTF-8; callers add any trailing "\0" themselves.
        /// </summary>
        private bool SendCmd(CloudCommand Cmd, int PacketId, CloudRetCode StatusCode,
            string Content)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            byte[] ContentByte = utf8.GetBytes(Content);
            return (SendCmd(Cmd, PacketId, StatusCode, ContentByte));
        }

        /// <summary>
        /// Finds a free slot, then assigns it the next packet id and a new event. While scanning,
        /// any occupied slot idle for over twice m_ReponseTime is set to RESULT_TIMEOUT and woken
        /// so its owner releases it. After 12 rounds with 5-second sleeps, about a minute, it
        /// returns null.
        /// </summary>
        private PendingRequest AllocateRequestPacketId(GladResponseCallBack Callback)
        {
            PendingRequest PendingReq = null;
            
            for (int i = 0; i < 12; i++)
            {
                lock (m_RequestLock)
                {
                    for (int j = 0; j < m_MaxPendingRequest; j++)
                    {
                        if (m_OutStandingRequestEvents[j] == null)
                        {
                            m_OutStandingRequestEvents[j] = new ManualResetEvent(false);

                            m_PendingPacketIds[j] = m_NextPacketId++;
                            PendingReq = new PendingRequest(m_PendingPacketIds[j], j, m_OutStandingRequestEvents[j]);
                            PendingReq.Node = this;
                            PendingReq.Callback = Callback;
                            m_PendingRequests[j] = PendingReq;
                            
                            m_TotalPendingTaskCount++;//Pending packet count

                            break;
                        }
                        else
                        {
                            // With m_ReponseTime at 120000, a slot whose LastActiveTime is T is
                            // forced after tick T + 240000.
                            if (Environment.TickCount > (m_PendingRequests[j].LastActiveTime +  (m_ReponseTime*2)))
                            {
                                // This request have been time-outed for too long time
                                // It will lead thread leak
                                // So we abort it
                                m_PendingRequests[j].RetCode = CloudRetCode.RESULT_TIMEOUT;
                                m_PendingRequests[j].WaitEvent.Set();
                            }
                        }
                    }
                    
                }
                
                if (PendingReq != null)
                    break;
                Thread.Sleep(5000);
            }
            return(PendingReq);
        }

        /// <summary>
        /// Frees the slot only while it still holds this request's packet id. The object in
        /// m_PendingRequests stays until the slot is reused.
        /// </summary>
        public void ReleasePendingRequest(PendingRequest p)
        {
            lock (m_RequestLock)
            {
                  // The request may have been aborted
                  // So the index slot may have been taken by other requests
                if (m_PendingPacketIds[p.Index] == p.PacketId)
                {
                    m_PendingPacketIds[p.Index] = 0;
                    m_OutStandingRequestEvents[p.Index] = null;
                    m_TotalPendingTaskCount--;
                }
            }
        }

        /// <summary>
        /// Without a callback, it waits once for m_ReponseTime and returns the slot's RetCode and
        /// Resp whether or not the event was set. With a callback, it keeps waiting while responses
        /// refresh LastActiveTime. After a quiet period it aborts the request, calls the callback
        /// with null data and returns RESULT_TIMEOUT.
        /// </summary>
        public GladCloudResponse SendRequestAndGetResponse(CloudCommand Cmd, CloudRetCode StatusCode, byte[] Content,
            GladResponseCallBack Callback)
        {
             PendingRequest PendingReq = AllocateRequestPacketId(Callback);
             if (PendingReq == null)
                 return (new GladCloudResponse(CloudRetCode.RESULT_TOO_MANY_REQUEST, null));

            // Now make request and wait for reply
            if (SendCmd(Cmd, PendingReq.PacketId, StatusCode, Content) == false)
            {
                ReleasePendingRequest(PendingReq);
                return (new GladCloudResponse(CloudRetCode.RESEULT_SEND_FAIL, null));
            }

            if (Callback == null)
                PendingReq.WaitEvent.WaitOne(m_ReponseTime);
            else
            {
                while (PendingReq.WaitEvent.WaitOne(m_ReponseTime) == false)
                {
                    // It has been timeout for too long time
                    if (Environment.TickCount > (PendingReq.LastActiveTime + m_ReponseTime))
                    {
                        AbortRequest(PendingReq);
                        Callback.OnReceiveData(PendingReq, PendingReq.RetCode, PendingReq.RetCode,null);                        
                        ReleasePendingRequest(PendingReq);
                        return (new GladCloudResponse(CloudRetCode.RESULT_TIMEOUT, null));
                    }
                }
            }

            GladCloudResponse Resp=new GladCloudResponse(PendingReq.RetCode, PendingReq.Resp);
            Resp.m_GetStream = PendingReq.m_GetStream;
            ReleasePendingRequest(PendingReq);
            return (Resp);
        }

        /// <summary>
        /// Follows the same flow as the byte overload but sends the string with a NUL appended.
        /// </summary>
        public GladCloudResponse SendRequestAndGetResponse(CloudCommand Cmd, CloudRetCode StatusCode, string Content,
            GladResponseCallBack Callback)
        {
            PendingRequest PendingReq = AllocateRequestPacketId(Callback);
            if (PendingReq == null)
                return (new GladCloudResponse(CloudRetCode.RESULT_TOO_MANY_REQUEST, null));

            // Now make request and wait for reply
            if (SendCmd(Cmd, PendingReq.PacketId, StatusCode, Content + '\0') == false)
            {
                ReleasePendingRequest(PendingReq);
                return (new GladCloudResponse(CloudRetCode.RESEULT_SEND_FAIL, null));
            }

            if (Callback == null)
                PendingReq.WaitEvent.WaitOne(m_ReponseTime);
            else
            {
                while (PendingReq.WaitEvent.WaitOne(m_ReponseTime) == false)
                {
                    // It has been timeout for too long time
                    if (Environment.TickCount > (PendingReq.LastActiveTime + m_ReponseTime))
                    {
                        AbortRequest(PendingReq);
                        Callback.OnReceiveData(PendingReq, PendingReq.RetCode, PendingReq.RetCode, null);
                        ReleasePendingRequest(PendingReq);
                        return (new GladCloudResponse(CloudRetCode.RESULT_TIMEOUT, null));
                    }
                }
            }

            GladCloudResponse Resp = new GladCloudResponse(PendingReq.RetCode, PendingReq.Resp);
            Resp.m_GetStream = PendingReq.m_GetStream;
            ReleasePendingRequest(PendingReq);
            return (Resp);
             
        }

        /// <summary>
        /// Starts a multi-part request and returns the slot for ContinueRequest and
        /// EndRequestAndGetResponse. It returns null if no slot is free or the send fails. The
        /// caller holds the slot until EndRequestAndGetResponse releases it.
        /// </summary>
        public PendingRequest BeginRequest(CloudCommand Cmd, CloudRetCode StatusCode, byte[] Content, GladResponseCallBack Callback)
        {
            PendingRequest PendingReq = AllocateRequestPacketId(Callback);
            if (PendingReq == null)
                return (null);

            // Now make request and wait for reply
            if (SendCmd(Cmd, PendingReq.PacketId, StatusCode, Content) == false)
            {
                ReleasePendingRequest(PendingReq);
                return (null);
            }
            else
                return (PendingReq);
        }

        /// <summary>
        /// Sends another part under the same packet id, unless the peer or AbortRequest has marked
        /// the request aborted.
        /// </summary>
        public CloudRetCode ContinueRequest(PendingRequest Req, byte[] Content)
        {
            if(Req.RetCode == CloudRetCode.RESULT_ABORTED)
                return(CloudRetCode.RESULT_ABORTED);

            if (SendCmd(CloudCommand.CMD_CONTINUE, Req.PacketId, CloudRetCode.RESULT_SUCCESS,Content) == false)
                return (CloudRetCode.RESEULT_SEND_FAIL);

            return (CloudRetCode.RESULT_SUCCESS);
        }

        /// <summary>
        /// Waits once for up to m_ReponseTime, then releases the slot; unlike the synchronous
        /// overloads, it does not copy m_GetStream.
        /// </summary>
        public GladCloudResponse EndRequestAndGetResponse(PendingRequest Req)
        {
            Req.WaitEvent.WaitOne(m_ReponseTime);
            GladCloudResponse Resp = new GladCloudResponse(Req.RetCode, Req.Resp);
            ReleasePendingRequest(Req);
            return (Resp);
        }

        /// <summary>
        /// Sends a ping after m_IdleTimeOut ms with no incoming data, and saves the meter once it
        /// passes the threshold.
        /// </summary>
        public void Ping()
        {
            if ((m_LastMsgTick + m_IdleTimeOut) < Environment.TickCount)
            {
                SendCmd(CloudCommand.CMD_PING, 0, CloudRetCode.RESULT_SUCCESS, "\0");
            }

            if (m_LastBand + 16324 < m_BandwidthUsage)
            {
                m_LastBand = m_BandwidthUsage;
                m_CloudNodeMgr.SaveNodeMeter(this);
            }
        }

        /// <summary>
        /// Returns the last send exception message; callers may overwrite it.
        /// </summary>
        public string Notes
        {
            get
            {
                return (m_LastException);
            }
            set
            {
                m_LastException = value;
            }
        }
    }
}
