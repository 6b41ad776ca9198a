/*
 * Manages Windows network share connections through the mpr.dll and NetApi32.dll APIs.
 * NetworkDrive maps or cancels single connections, lists current connections, checks a
 * connection's status and closes every connection to one host. UNCHost keeps a fixed pool of ten
 * UNCShare slots for one server and reuses a slot already connected with the same domain, share
 * and user. UNCMgr keeps one UNCHost per host string but hands out fresh UNCShare objects that
 * close on release. Per-host and static locks serialize pool and map access, and connecting
 * happens under a lock on the chosen share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Configuration;
using System.Runtime.ConstrainedExecution;  
using System.Security.Permissions;

namespace user
{
/// <summary>
/// 统一管理和优化网络连接
/// </summary>
    public class NetworkDrive
    {
        /// <summary>
        /// Set once by the static constructor from the CheckShareStatus setting. Only the text
        /// "true", in any letter case, turns status checks on; when they are off, IsShareAlive
        /// always answers true.
        /// </summary>
        public static bool m_CheckShareAlive;
        static NetworkDrive()
        {
            m_CheckShareAlive = false;//default
           string tStr = ConfigurationManager.AppSettings["CheckShareStatus"];
           if (string.IsNullOrEmpty(tStr))
           {
               m_CheckShareAlive = false;
           }
           else
           {
               if (string.Compare(tStr, "true", true) == 0)
                   m_CheckShareAlive = true;
               else
                   m_CheckShareAlive = false;
           }
        }
        /// <summary>
        /// Returns the Win32 result code directly, with 0 meaning success; SetLastError is not
        /// requested.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(NetworkDrive.NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);
        [DllImport("mpr.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int WNetCancelConnection(string Name, bool Force);
        /// <summary>
        /// Remembers unc in m_Path so that Close cancels the same connection. drive may be a local
        /// device name, or null for a connection with no drive letter. Flags of 0 leave the mapping
        /// unremembered across logons.
        /// </summary>
        public int MapNetworkDrive(string unc, string drive, string user, string password)
        {
            m_Path = unc;
            NetworkDrive.NETRESOURCE tNetRes = new NETRESOURCE();
            tNetRes.lpLocalName = drive;// "M:" or null if not drive
            tNetRes.lpRemoteName = unc;
            tNetRes.lpProvider = null;
            tNetRes.dwType = ResourceType.RESOURCETYPE_DISK;
            return WNetAddConnection2(tNetRes,password,user, 0);
        }
        public void Close()
        {
            // Force is true, so the connection is dropped even when files on it are open.
            int tRes = WNetCancelConnection(m_Path, true);
            System.Diagnostics.Trace.WriteLine("[NetUse]UNCShare:Close connection:" + m_Path + "," + tRes);
        }
        public static bool IsShareAlive(string Share)
        {
            // Returns false only when the status check is enabled and NetUseGetInfo either fails
            // or reports a non-zero ui2_status; a disabled check, or an exception before the
            // status is read, yields true.
            IntPtr bufptr = IntPtr.Zero;
            bool ret = true;
            try
            {
                if(m_CheckShareAlive)
                    System.Diagnostics.Trace.WriteLine("[IsShareAlive]net get info:" + Share);
                else
                {
                    System.Diagnostics.Trace.WriteLine("[IsShareAlive]net get info, disabled:" + Share);
                    return true;
                }

                // Level 2 makes the API return a USE_INFO_2 buffer, which has to be released with
                // NetApiBufferFree.
                uint retcode = NetUseGetInfo(null, Share, 2, ref bufptr);
                if (retcode != 0)
                {
                    System.Diagnostics.Trace.WriteLine("[IsShareAlive]net get info failed:" + Share + "," + retcode);
                    return false;
                }

                USE_INFO_2 data = (USE_INFO_2)Marshal.PtrToStructure(bufptr, typeof(USE_INFO_2));
                System.Diagnostics.Trace.WriteLine("[IsShareAlive]net get info, status:" + Share + "," + data.ui2_status);
                //Disconnected OK, Paused, OK
                if (data.ui2_status != 0)//
                    ret = false;
                else
                    ret = true;
                NetApiBufferFree(bufptr);

            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// For NetUseEnum
        /// </summary>
        /// <returns></returns>
        public static List<string> UNCNetUseEnum()
        {
            IntPtr bufptr = IntPtr.Zero;
            try
            {
                int entriesread;
                int totalentries;
                IntPtr resumehandle = IntPtr.Zero;
                // Passing uint.MaxValue as the preferred size asks for all entries in one buffer,
                // so the resume handle is not needed for further calls.
                uint retcode = NetUseEnum(null, 2, ref bufptr, uint.MaxValue, out entriesread, out totalentries, resumehandle);
                if (retcode != 0)
                {
                    System.Diagnostics.Trace.WriteLine("[UNCNetUseEnum]net add failed:" + retcode);
                    return null;//access is denied
                }
                List<string> ret = new List<string>();
                for (int i = 0; i < entriesread; i++)
                {
                    // Entries sit back to back, so entry i starts at the buffer start plus i times
                    // the marshalled size of USE_INFO_2, which must match the native layout.
                    IntPtr eachData = new IntPtr(bufptr.ToInt64() + Marshal.SizeOf(typeof(USE_INFO_2)) * i);
                    USE_INFO_2 data = (USE_INFO_2)Marshal.PtrToStructure(eachData, typeof(USE_INFO_2));
                    System.Diagnostics.Trace.WriteLine("[netenum]get share:" + data.ui2_remote + "," + data.ui2_refcount + "," + data.ui2_usecount + "," + data.ui2_username);
                    ret.Add(data.ui2_remote);
                }
                NetApiBufferFree(bufptr);
                if(ret.Count == 0)
                    System.Diagnostics.Trace.WriteLine("[UNCNetUseEnum]no share");
                return ret;
                
            }
            catch (Exception)
            {
            }
            // null means the enumeration failed or threw, while an empty list means it succeeded
            // with no connections; CloseAllActiveConnection treats both cases the same way.
            return null;
        }

        /// <summary>
        /// Host part of a UNC path, or the path itself when it has none
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        public static string GetHostName(string Path)
        {
            // For example, \\srv\share\dir gives srv and \\srv gives srv, while a non-UNC string,
            // null or empty is returned unchanged.
            if (string.IsNullOrEmpty(Path) || !Path.StartsWith("\\\\"))
                return Path;
            string tRest = Path.Substring(2);
            int tPos = tRest.IndexOf('\\');
            if (tPos == -1)
                return tRest;
            return tRest.Substring(0, tPos);
        }

        public static void CloseConn(string Path)
        {
            // A zero result means the connection was cancelled. Otherwise NetUseDel is tried as a
            // fallback, and any exception it throws is ignored.
            int tRes = WNetCancelConnection(Path, true);
            if (tRes == 0)
                return;
            System.Diagnostics.Trace.WriteLine("[CloseAllActiveConnection]UNCShare:Close connection:" + Path + "," + tRes);
            try
            {
                UNCAccessWithCredentials.NetUseDel(null, Path, 2);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Close every connection to the host of the path
        /// </summary>
        /// <param name="Path"></param>
        public static void CloseAllActiveConnection(string Path)
        {
            // When the list is missing or empty, only Path itself is closed. Otherwise every
            // listed connection whose host matches Path's host, ignoring case, is closed; for
            // example, Path \\SRV\a also closes \\srv\b.
            List<string> tShares = UNCNetUseEnum();
            if (tShares == null || tShares.Count == 0)
            {
                CloseConn(Path);
                return;
            }
            string tHost = GetHostName(Path);
            foreach (string tShare in tShares)
            {
                if (string.Compare(tHost, GetHostName(tShare), true) == 0)
                {
                    System.Diagnostics.Trace.WriteLine("[CloseAllActiveConnection]Close connection:" + tShare);
                    CloseConn(tShare);
                }
            }
        }

        /// <summary>
        /// Set only by MapNetworkDrive and read only by Close.
        /// </summary>
        private string m_Path = null;
        /// <summary>
        /// The preferred-size and resume-handle arguments are passed straight through;
        /// UNCNetUseEnum calls this at level 2.
        /// </summary>
        [DllImport("NetApi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint NetUseEnum(string UncServerName, uint Level, ref IntPtr Buf, uint PreferedMaximumSize, out int EntriesRead, out int TotalEntries, IntPtr resumeHandle);

        [DllImport("NetApi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint NetUseGetInfo(string UncServerName, string UseName, uint Level, ref IntPtr Buf);

        [DllImport("Netapi32.dll", SetLastError = true)]
        static extern int NetApiBufferFree(IntPtr Buffer);

         /// <summary>
         /// Declared as a class so it is marshalled by reference, as the pointer WNetAddConnection2
         /// expects; the field order follows the native NETRESOURCE layout.
         /// </summary>
         [StructLayout(LayoutKind.Sequential)]
        class NETRESOURCE
        {
            public ResourceScope dwScope = 0;
            public ResourceType dwType = ResourceType.RESOURCETYPE_ANY;
            public ResourceDisplayType dwDisplayType = ResourceDisplayType.RESOURCEDISPLAYTYPE_GENERIC;
            public ResourceUsage dwUsage = 0;
            public string lpLocalName = null;
            public string lpRemoteName = null;
            public string lpComment = null;
            public string lpProvider = null;
        }

        /// <summary>
        /// These enum values mirror the Win32 constants used in NETRESOURCE; in this file only
        /// RESOURCETYPE_DISK and the field defaults are actually set.
        /// </summary>
        public enum ResourceDisplayType
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x0,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x1,
            RESOURCEDISPLAYTYPE_SERVER = 0x2,
            RESOURCEDISPLAYTYPE_SHARE = 0x3,
            RESOURCEDISPLAYTYPE_FILE = 0x4,
            RESOURCEDISPLAYTYPE_GROUP = 0x5,
            RESOURCEDISPLAYTYPE_NETWORK = 0x6,
            RESOURCEDISPLAYTYPE_ROOT = 0x7,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x8,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x9,
            RESOURCEDISPLAYTYPE_TREE = 0xa,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0xb
        }

        public enum ResourceScope
        {
            RESOURCE_CONNECTED = 0x1,
            RESOURCE_GLOBALNET = 0x2,
            RESOURCE_REMEMBERED = 0x3,
            RESOURCE_RECENT = 0x4,
            RESOURCE_CONTEXT = 0x5
        }

        public enum ResourceType
        {
            RESOURCETYPE_ANY = 0x0,
            RESOURCETYPE_DISK = 0x1,
            RESOURCETYPE_PRINT = 0x2,
            RESOURCETYPE_RESERVED = 0x3
        }

        public enum ResourceUsage
        {
            RESOURCEUSAGE_CONNECTABLE = 0x1,
            RESOURCEUSAGE_CONTAINER = 0x2,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x4,
            RESOURCEUSAGE_SIBLING = 0x8,
            RESOURCEUSAGE_ATTACHED = 0x10,
            /// <summary>
            /// RESOURCEUSAGE_ALL combines the connectable, container and attached flags and leaves
            /// out NOLOCALDEVICE and SIBLING.
            /// </summary>
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED)
        }
        
        // The USE_INFO_2 structure contains information about a shared resource.
         //see http://msdn.microsoft.com/en-us/library/aa370617(VS.85).aspx
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct USE_INFO_2
        {
            internal string ui2_local;//the local device name 
            internal string ui2_remote;//a pointer to a null-terminated string that specifies the servername nad the name of a shared resource
            internal string ui2_password;//a pointer to a null-terminated string that specifies the password for the shared resource
            internal uint ui2_status;//the status of a device or network connection such as USE_OK Defined in Lmuse.h.
            internal uint ui2_asg_type;//the type of device allocation
            internal uint ui2_refcount;//the reference count  the resource
            internal uint ui2_usecount;//the number of times the resource has been connected to
            internal string ui2_username;//a pointer to a null-terminated string that specifies the name of an account on the server
            internal string ui2_domainname;//A pointer to a null-terminated Unicode string containing the domain name of the password-protected resource.
        }
    }

    /// <summary>
    /// Pool of up to ten share connections to one server, identified either by name or by IP
    /// address.
    /// </summary>
    public class UNCHost
    {
        /// <summary>
        /// We automoatically find the ip here for this host
        /// </summary>
        /// <param name="HostName"></param>
        public UNCHost(string HostName)
        {
            m_OrigHostName = HostName;
            m_Ip = HostName;
            try
            {
                System.Net.IPAddress tIP;
                if(System.Net.IPAddress.TryParse(HostName,out tIP))
                {
                    if(tIP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork//ip
                        ||  tIP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        HostName = HostName.Replace(".","_");//for logging
                    }
                    else
                    {
                        m_Ip = GetIp(HostName);
                    }
                }
                else
                {
                    m_Ip = GetIp(HostName);//to get ip
                }
            }
            catch { }
            m_HostName = HostName;
            System.Diagnostics.Trace.WriteLine("[NetUse]UNCHost:initailize:" + m_HostName + "," + m_Ip);
            // All ten slots are created up front with their index, so AddShare only ever hands out
            // these objects.
            for (int i = 0; i < m_MaxCount; i++)
            {
                m_Shares[i] = new UNCShare();
                m_Shares[i].m_Index = i;
            }
        }
        public UNCShare AddShare(string ShareName, string UserName, string Password, string Domain)
        {
            UNCShare tNew = null;
            UNCShare tCanCloseOne = null;
            System.Diagnostics.Trace.WriteLine("[NetUse]UNCHost:Add Share:" + m_HostName + "," + ShareName + "," + UserName);
            // A slot whose domain, share and user match, ignoring case, and which still holds an
            // active share is AddRef'd and returned as is. Otherwise the last unused slot with no
            // active share is chosen, or failing that the last unused slot. With no free slot, the
            // method returns null.
            lock (m_Lock)
            {
                try
                {
                    for (int i = 0; i < m_MaxCount; i++)
                    {
                       UNCShare ts =  m_Shares[i];
                       if (String.Compare(ts.m_Domain, Domain, true) == 0 && String.Compare(ts.m_Share, ShareName, true) == 0 && String.Compare(ts.m_User, UserName, true) == 0)
                       {
                           System.Diagnostics.Trace.WriteLine("[NetUse]UNCHost:AddShare:Reuse:" + m_HostName + "," +ShareName + ","+ UserName);
                           if (ts.HasActiveShare())
                           {
                               ts.AddRef();
                               return ts;
                           }
                       }
                       if (!m_Shares[i].m_Used)
                       {
                           tNew = m_Shares[i];
                           if (!tNew.HasActiveShare())
                               tCanCloseOne = tNew;
                       }
                    }
                }
                catch (Exception) { }
                if(tCanCloseOne != null)
                    tNew = tCanCloseOne;
                if (tNew == null)
                {
                    System.Diagnostics.Trace.WriteLine("[NetUse]UNCHost:AddShare:Not found:" + m_HostName + "," + ShareName + "," + UserName);
                    return null;
                }
                tNew.AddRef();
            }
            lock (tNew)//this is very important, otherwise return an uninitialized, weird behaviour. Trying to free the host.
            {
                //Trying to connect host to ip otherwise the ip may changed in the host object
                if(!tNew.InitializeHost(m_HostName, m_Ip))
                {
                    // Every failure after AddRef releases the slot again; when the connection
                    // itself fails, the slot is also closed first.
                    tNew.Release();
                    return null;
                }
                if (tNew.CreateConnection(ShareName, UserName, Password, Domain))
                    return tNew;
                else
                {
                    System.Diagnostics.Trace.WriteLine("[NetUse]UNCHost:AddShare:Failed to create connection:" + m_HostName + "," + ShareName + "," + UserName);
                    tNew.Close();
                    tNew.Release();
                }
            }
            return null;
        }
        /// <summary>
        /// Get ip
        /// </summary>
        /// <param name="HostName"></param>
        /// <returns></returns>
        private string GetIp(string HostName)
        {
            // Returns the first IPv4 address found, or else the first address of any family. An
            // empty result or a DNS error returns null.
            try
            {
                System.Net.IPAddress[] ips;
                System.Net.IPAddress ip;
                ip = System.Net.Dns.GetHostAddresses(HostName)[0];
                ips = System.Net.Dns.GetHostAddresses(HostName);
                foreach (System.Net.IPAddress i in ips)
                {
                    if (i.AddressFamily.ToString() == "InterNetwork")
                    {
                        ip = i;
                        break;
                    }
                }
                return ip.ToString();
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Fixed pool size; AddShare returns null once all ten slots are in use.
        /// </summary>
        private const int m_MaxCount = 10;
        private string m_OrigHostName = null;
        private UNCShare[] m_Shares = new UNCShare[m_MaxCount];
        private string m_HostName = "";
        private string m_Ip = null;
        private object m_Lock = new object();//we use static logon add, to make sure we have the lock for it
    }

    /// <summary>
    /// Static registry of UNCHost objects keyed by host string, plus factory methods for standalone
    /// UNCShare connections.
    /// </summary>
    public class UNCMgr
    {
        /// <summary>
        /// Here we use static lock, otherwise it is hard to guarantee the unchost to action for lock = new object()
        /// </summary>
        private static object m_Lock = new object();
        /// <summary>
        /// Uses the default comparer, so keys are case-sensitive and "SRV" and "srv" get separate
        /// UNCHost objects.
        /// </summary>
        private static Dictionary<string, UNCHost> m_Hosts = new Dictionary<string, UNCHost>();//host name or ip, UNCShare:can have many per host
        /// <summary>
        /// Looks up or creates the UNCHost for Host and returns null if that fails. It then builds
        /// a new UNCShare outside that host's pool, referenced once and set to close on release. If
        /// the connection cannot be made, it returns null.
        /// </summary>
        public static UNCShare AddShare(string Host, string ShareName, string UserName, string Password, string Domain)
        {
            UNCShare tNew = null;//we need this one, null means error,0 means can not allocate any
            System.Diagnostics.Trace.WriteLine("[NetUse]AddShare::" + Host + "," + ShareName + "," + UserName + "," + Domain);
            UNCHost tHost = GetUNCHost(Host);
            if (tHost == null)
                return null;
           //we always new
            tNew = new UNCShare();
            tNew.m_Host = Host;
            tNew.m_CloseOnRelease = true;
            tNew.AddRef();
            if (tNew.CreateConnection(ShareName, UserName, Password, Domain))
                return tNew;
            else
                return null;
        }
        /// <summary>
        /// Does not add to the pool, just new
        /// </summary>
        /// <param name="Host"></param>
        /// <param name="ShareName"></param>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <param name="Domain"></param>
        /// <returns></returns>
        public static UNCShare AddRawNonCloseShare(string Host, string ShareName, string UserName, string Password, string Domain)
        {
            // Same as AddShare but without any UNCHost lookup; the trace records the Windows
            // identity the calling thread is running as.
            System.Diagnostics.Trace.WriteLine("[NetUse]Add Raw Share Under User Session:" + Host + "," + ShareName + "," + UserName + "," + Domain + "," +System.Security.Principal.WindowsIdentity.GetCurrent().Name);
            UNCShare tNew = new UNCShare();
            tNew.m_Host = Host;
            tNew.AddRef();
            tNew.m_CloseOnRelease = true;
            if (tNew.CreateConnection(ShareName, UserName, Password, Domain))
                return tNew;
            else
                return null;
        }
        /// <summary>
        /// Lookup and insertion happen under the static m_Lock, so two callers asking for the same
        /// host string get the same UNCHost; the DNS resolution in the UNCHost constructor also
        /// runs under this lock.
        /// </summary>
        private static UNCHost GetUNCHost(string Host)
        {
            try
            {
                lock (m_Lock)
                {
                    if (m_Hosts.ContainsKey(Host))
                        return m_Hosts[Host];

                    UNCHost t = new UNCHost(Host);
                    m_Hosts[Host] = t;//add reference
                    return t;
                }
            }
            catch (Exception) { }
            return null;
        }
    }
   
}
