using System;
using System.Collections.Generic;
using System.Threading;

namespace VelteZo
{
    /// <summary>
    /// The cloud node's table of storage nodes. It owns the GladTCPListener that the nodes connect to
    /// (on the current load-balancer node's SvrAddr:SvrPort); each connection registers itself here
    /// once it names its node id, and the upload and download handlers reach a node by that id.
    /// Created when the web app starts (server/Global.asax).
    /// </summary>
    public class GladCloudNodeMgr
    {
        public static GladCloudNodeMgr gNodeMgr = new GladCloudNodeMgr();

        Dictionary<string, GladCloudNode> m_Nodes = new Dictionary<string, GladCloudNode>(StringComparer.OrdinalIgnoreCase);
        GladTCPListener m_Listener;
        Timer m_PingTimer;

        GladCloudNodeMgr()
        {
            m_Listener = new GladTCPListener(this);
            if (m_Listener.Initialize())
                m_Listener.Start();
            m_PingTimer = new Timer(PingNodes, null, 30000, 30000);
        }

        public string Status
        {
            get { return m_Listener.m_Status; }
        }

        void PingNodes(object state)
        {
            foreach (GladCloudNode node in GetNodes())
            {
                try
                {
                    node.Ping();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("[NodeMgr]ping failed:" + node.NodeId + "," + e.Message);
                }
            }
        }

        public List<GladCloudNode> GetNodes()
        {
            lock (m_Nodes)
            {
                return new List<GladCloudNode>(m_Nodes.Values);
            }
        }

        public GladCloudNode GetNode(string NodeId)
        {
            GladCloudNode node = null;
            if (string.IsNullOrEmpty(NodeId))
                return null;
            lock (m_Nodes)
            {
                m_Nodes.TryGetValue(NodeId, out node);
            }
            return node;
        }

        // A node that connects again replaces its old link.
        public void RegisterCloudNode(GladCloudNode Node)
        {
            System.Diagnostics.Trace.WriteLine("[NodeMgr]register:" + Node.NodeId + "," + Node.NodeName);
            lock (m_Nodes)
            {
                m_Nodes[Node.NodeId] = Node;
            }
        }

        public void UnregisterCloudNode(GladCloudNode Node)
        {
            if (Node.NodeId == null)
                return;
            lock (m_Nodes)
            {
                GladCloudNode current;
                if (m_Nodes.TryGetValue(Node.NodeId, out current) && current == Node)
                    m_Nodes.Remove(Node.NodeId);
            }
            SaveNodeMeter(Node);
        }

        // The node's traffic and call count, kept in the cluster settings under its id.
        public void SaveNodeMeter(GladCloudNode Node)
        {
            if (Node.NodeId == null)
                return;
            user.ClusterSettings.AddOrUpdateSetting(Node.NodeId, Node.BandwidthUsage + ";" + Node.CallCount, "cloud_node_meter");
        }

        public PendingRequest BeginNodeRequest(string NodeId, CloudCommand Cmd, CloudRetCode StatusCode, byte[] Content, GladResponseCallBack Callback)
        {
            GladCloudNode node = GetNode(NodeId);
            if (node == null)
                return null;
            return node.BeginRequest(Cmd, StatusCode, Content, Callback);
        }

        public CloudRetCode ContinueRequest(PendingRequest Req, byte[] Content)
        {
            return Req.Node.ContinueRequest(Req, Content);
        }

        public GladCloudResponse EndRequestAndGetResponse(PendingRequest Req)
        {
            return Req.Node.EndRequestAndGetResponse(Req);
        }

        public GladCloudResponse NodeRequest(string NodeId, CloudCommand Cmd, string Content, GladResponseCallBack Callback)
        {
            GladCloudNode node = GetNode(NodeId);
            if (node == null)
                return new GladCloudResponse(CloudRetCode.RESULT_NODE_DOWN, null);
            return node.SendRequestAndGetResponse(Cmd, CloudRetCode.RESULT_SUCCESS, Content, Callback);
        }

        public void ReleasePendingRequest(PendingRequest Req)
        {
            Req.Node.ReleasePendingRequest(Req);
        }

        public string GetMimeType(string FileName)
        {
            string mime = user.MimeType.GetMimeType(FileName);
            return string.IsNullOrEmpty(mime) ? "application/octet-stream" : mime;
        }
    }
}
