using System;
using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// Plain settings holder for one server node. Each property reads and writes its public m_
    /// field directly, so a value set through either route is seen by the other.
    /// </summary>
    public class LoadbalanceInfo
    {
        /// <summary>
        /// Portal server's address
        /// </summary>
        public string m_PortalServerRootUri;
        /// <summary>
        /// IIS relay server address
        /// </summary>
        public string m_RelayServer;
        /// <summary>
        /// Name space server root address
        /// </summary>
        public string m_NameSpaceServerRootUri;
        /// <summary>
        /// Local storage files end point
        /// </summary>
        public string m_LocalStorageEndPoint;
        /// <summary>
        /// Node Stack's name
        /// </summary>
        public string m_NodeName;
        /// <summary>
        /// Node stack's root address
        /// </summary>
        public string m_NodeRootUri;
        /// <summary>
        /// Node stack's LAN root address
        /// </summary>
        public string m_NodeInternalRootUri;
        /// <summary>
        /// Disable Enterprise Manager
        /// </summary>
        public bool m_DisableMMC = false;
        /// <summary>
        /// Version
        /// </summary>
        public string m_Version = "";

        /// <summary>
        /// Starts as empty rather than null, and the ScanStatus setter keeps it that way, so
        /// readers never get null.
        /// </summary>
        private string scan_Status = "";
        /// <summary>
        /// Defaults to false until a caller sets it, so the management console stays enabled unless
        /// told otherwise.
        /// </summary>
        public bool DisableMMC
        {
            get { return m_DisableMMC; }
            set { m_DisableMMC = value; }
        }
        /// <summary>
        /// Starts as "" rather than null, unlike the address fields, which stay null until
        /// assigned.
        /// </summary>
        public string Version
        {
            get { return m_Version; }
            set { m_Version = value; }
        }        
        /// <summary>
        /// Node stack's root address
        /// </summary>
        public string NodeRootUri
        {
            get { return m_NodeRootUri; }
            set { m_NodeRootUri = value; }
        }
        /// <summary>
        /// Node stack's LAN root address
        /// </summary>
        public string NodeInternalRootUri
        {
            get { return m_NodeInternalRootUri; }
            set { m_NodeInternalRootUri = value; }
        }
        /// <summary>
        /// Portal server's address
        /// </summary>
        public string PortalServerRootUri
        {
            get { return m_PortalServerRootUri; }
            set { m_PortalServerRootUri = value; }
        }
        /// <summary>
        /// IIS relay server address
        /// </summary>
        public string RelayServer
        {
            get { return m_RelayServer; }
            set { m_RelayServer = value; }
        }
        /// <summary>
        /// Name space server root address
        /// </summary>
        public string NameSpaceServerRootUri
        {
            get { return m_NameSpaceServerRootUri; }
            set { m_NameSpaceServerRootUri = value; }
        }
        /// <summary>
        /// Local storage files end point
        /// </summary>
        public string LocalStorageEndPoint
        {
            get { return m_LocalStorageEndPoint; }
            set { m_LocalStorageEndPoint = value; }
        }
        /// <summary>
        /// Node Stack's name
        /// </summary>
        public string NodeName
        {
            get { return m_NodeName; }
            set { m_NodeName = value; }
        }
        public string ScanStatus
        {
            get { return scan_Status; }
            // Null and empty both store "", so assigning null clears the status without making
            // later reads null.
            set { if (!string.IsNullOrEmpty(value ) ) scan_Status = value; else scan_Status = ""; }
        }
        /// <summary>
        /// Both counters start at zero and nothing in this class changes them. They are public
        /// fields with no property wrapper.
        /// </summary>
        public long m_FailedCount = 0;
        public long m_FailedUCount = 0;
    }
}
