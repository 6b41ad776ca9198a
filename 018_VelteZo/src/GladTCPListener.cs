/*
 * Accepts incoming TCP connections from cloud nodes on the proxy address and port of the current
 * load-balancer node. Each connection is handed to a new GladCloudNodeTCP bound to the shared
 * GladCloudNodeMgr. Initialize must run before Start: it resolves the address and creates the
 * listener, and Start then opens it and launches a thread running ListenFunc. m_Status holds
 * readable text about the latest state or error, and each step overwrites it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;


using System.Diagnostics;

namespace VelteZo
{
    internal class GladTCPListener
    {
        TcpListener m_Listener = null;
        GladCloudNodeMgr m_CloudNodeMgr = null;

        /// <summary>
        /// Holds "Unknow" until Initialize or Start sets a real state.
        /// </summary>
        public string m_Status = "Unknow";

        public GladTCPListener(GladCloudNodeMgr NodeMgr)
        {
            m_CloudNodeMgr = NodeMgr;
        }

        public bool Initialize()
        {
            string ProxySvrAddr = user.LoadBalancer.GetCurrentNode().m_ProxySvrAddr;
            int ProxyPort = user.LoadBalancer.GetCurrentNode().m_ProxyPort;

            // Takes the first resolved address as a fallback, and the loop then picks the first
            // IPv4 one ("InterNetwork"). If the name resolves to no addresses, indexing [0]
            // throws, and this happens before the try block.
            IPAddress ipAddress = Dns.GetHostAddresses(ProxySvrAddr)[0];

            IPAddress[] ips = Dns.GetHostAddresses(ProxySvrAddr);

            foreach (IPAddress ip in ips)
            {
                if (ip.AddressFamily.ToString() == "InterNetwork")
                {
                    ipAddress = ip;
                    break;
                }
            }

            bool res = false;

            try
            {
                // Creating the TcpListener does not open the port; it only listens once Start
                // calls m_Listener.Start.
                m_Listener = new TcpListener(ipAddress, ProxyPort);
                res = true;

                m_Status = "Waiting from Node Connect:" + ipAddress.ToString();
            }
            catch (Exception err)
            {
                m_Status = "Listening failed:" + err.Message;
            }

            return res;
        }

        /// <summary>
        /// Loops for the life of the process; an accept or node setup error is written to m_Status
        /// and the loop waits for the next connection.
        /// </summary>
        public void ListenFunc()
        {
            while (true)
            {
                try
                {
                    TcpClient client = m_Listener.AcceptTcpClient();
                    // The listener keeps no reference to the node it creates.
                    GladCloudNodeTCP node = new GladCloudNodeTCP(client, m_CloudNodeMgr);
                    node.Initialize();                    
                }
                catch (Exception err)
                {
                    m_Status = "Accept failed:" + err.Message;
                    continue;
                }
            }
        }

        public bool Start()
        {
            try
            {
                m_Listener.Start();
            }
            catch (SocketException err)
            {
                m_Status = "Failed to listen:" + err.Message;
                
                // If the port cannot be opened, the whole process is terminated, so the return
                // below is not reached.
                Process.GetCurrentProcess().Kill();

                return false;
            }

            // IsBackground is never set, so this is a foreground thread and its endless loop keeps
            // the process running.
            ThreadStart ts = new ThreadStart(ListenFunc);

            Thread th = new Thread(ts);

            th.Start();

            return true;
        }
    }
}
