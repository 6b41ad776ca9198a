/*
 * Plain data holder for a node's DNS names, proxy address and port, and server roots.
 */
namespace user
{
    public class NodeInfo
    {
        public string m_ExtDNS;
        public string m_ProxySvrAddr;
        /// <summary>
        /// Stays 0 until assigned; no range check.
        /// </summary>
        public int m_ProxyPort;
        public string m_NameSpaceServer;
        public string m_LocalStorFileProxy;
        public string m_UserManagementRoot;
        public string m_HostName;
        public string m_InternalDNS;
    }
}
