/*
 * Lists, creates and checks network shares, and turns stored storage settings into TFShare objects
 * for display. Server listing starts in EnumerateShares. Servers flagged IsAzureFileServer use
 * their configured share names. Other servers go to EnumerateLocalShares, which tries NetShareEnum
 * through EnumerateSharesNT and, when credentials were given, falls back to WMI unless the server
 * is unreachable. Configured virtual shares are appended afterwards. Tenant storage is read from
 * the "service_storage" user settings, parsed into descriptors, and mapped by
 * GetShareFromCloudStorage or GetShareFromFileSysStorage.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;
using System.Diagnostics;

namespace user
{
    public class TFShareMgr
    {
        protected const int MAX_PATH = 260;

        /// <summary>
        /// The listing methods compare status codes against these values; ERROR_RPC_BLOCKED and
        /// ERROR_UNKNOWN come only from EnumerateSharesWMI when it maps exceptions.
        /// </summary>
        public const int NO_ERROR = 0;

        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_BAD_NETPATH = 53;
        protected const int ERROR_WRONG_LEVEL = 124;
        protected const int ERROR_MORE_DATA = 234;
        public const int ERROR_NOT_CONNECTED = 2250;
        public const int ERROR_RPC_BLOCKED = 9998;
        public const int ERROR_UNKNOWN = 9999; 
        protected const int UNIVERSAL_NAME_INFO_LEVEL = 1;

        protected const int MAX_SI50_ENTRIES = 20;

        // The return value is an error code.  If the function succeeds
        // the error code is NO_ERROR.  If the supplied buffer is too
        // small for all the output, the error code is ERROR_MORE_DATA.
        [DllImportAttribute("mpr", CharSet = CharSet.Auto)]
        protected static extern int WNetGetUniversalName(string lpLocalPath,
            int dwInfoLevel,
          ref UNIVERSAL_NAME_INFO lpBuffer,
          ref int lpBufferSize);

        [DllImport("mpr", CharSet = CharSet.Auto)]
        protected static extern int WNetGetUniversalName(string lpLocalPath,
          int dwInfoLevel, IntPtr lpBuffer, ref int lpBufferSize);

        // The function returns a value of type NET_API_STATUS.  
        // For a complete list of error code values, see Network Management Error Codes.
        [DllImport("netapi32", CharSet = CharSet.Unicode)]
        protected static extern int NetShareEnum(
            // __in  

          string lpServerName,

        // __in  
          int dwLevel,

        // __out  
          out IntPtr lpBuffer,

        // __in  
          int dwPrefMaxLen,

        // __out  
          out int entriesRead,

        // __out  
          out int totalEntries,

        // __in_out  
          ref int hResume);

        // The return value is an error code value.  
        // If the function succeeds, the error code is NO_ERROR.  
        [DllImport("svrapi", CharSet = CharSet.Ansi)]
        protected static extern
         int NetShareEnum(
             // __in  
        [MarshalAs(UnmanagedType.LPTStr)] string lpServerName,

        // __in  
        int dwLevel,

        // __out  
        IntPtr lpBuffer,

        // __in  
        UInt16 cbBuffer,

        // __out  
        out UInt16 entriesRead,

        // __out   
        out UInt16 totalEntries);



        /// <summary>
        /// Frees the buffer returned by NetShareEnum; EnumerateSharesNT calls it in its finally
        /// block.
        /// </summary>
        [DllImport("netapi32")]
        protected static extern int NetApiBufferFree(IntPtr lpBuffer);


        /// <summary>
        /// A null server name targets the local computer; on failure parm_err identifies the
        /// offending field of the record.
        /// </summary>
        [DllImport("Netapi32.dll")]
        private static extern UInt32 NetShareAdd([MarshalAs(UnmanagedType.LPWStr)] string strServer, Int32 dwLevel, ref SHARE_INFO_502 buf, out UInt32 parm_err);

        /// <summary>
        /// Accepts only drive-letter paths: "c:\data" and "C:\" pass, while "\\srv\x", "C:" (too
        /// short) and "1:\x" fail. Case is ignored for the letter.
        /// </summary>
        public static bool IsValidFilePath(string fileName)
        {
            // Check for aribitrary things like drive, : and /
            if (fileName == null || fileName.Length < 3) return false;

            char c = Char.ToUpper(fileName[0]);
            if ('A' > c || c > 'Z') return false;
            if (Path.VolumeSeparatorChar != fileName[1]) return false;
            if (Path.DirectorySeparatorChar != fileName[2]) return false;

            return true;
        }

        protected static bool ExcludedShare(string s)
        {
            // Comparisons ignore case, so "sysvol" or "NETLOGON" are excluded as well.
            if (String.Compare(s, "CertEnroll", true) == 0) return true;
            else if (String.Compare(s, "Deploy", true) == 0) return true;
            else if (String.Compare(s, "NetLogOn", true) == 0) return true;
            else if (String.Compare(s, "SYSVOL", true) == 0) return true;
            else return false;
        }

        protected static int EnumerateSharesNT(string server, List<TFShare> shares)
        {
            // Level 2 also returns each share's local path. Level 1 returns only the name and
            // remark, and it is the level tried after an access-denied result.
            int level = 2;
            int entriesRead, totalEntries, hresume = 0;
            int Error = ERROR_ACCESS_DENIED;
            IntPtr lpBuffer = IntPtr.Zero;

            try
            {
                Error = NetShareEnum(
                        server, // machine to enumerate shares
                      level, // level (0 - name only, 1 - name + description)
                      out lpBuffer, // SHARE_INFO_2[] or SHARE_INFO_1[] structure
                      -1, // MAX_PREFERRED_LENGTH
                      out entriesRead, // number of entries returned
                      out totalEntries, // total number of entries available
                      ref hresume); // resume handle 

                //5 is access denied => we may have to use a level 1 remote query.
                if (ERROR_ACCESS_DENIED == Error)
                {
                    // Shares found at this level get an empty UNC, because level 1 carries no
                    // path.
                    level = 1;
                    Error = NetShareEnum(
                        server, // machine to enumerate shares
                      level, // level (0 - name only, 1 - name + description)
                      out lpBuffer, // SHARE_INFO_2[] or SHARE_INFO_1[] structure
                      -1, // MAX_PREFERRED_LENGTH
                      out entriesRead, // number of entries returned
                      out totalEntries, // total number of entries available
                      ref hresume); // resume handle 

                }

                // Entries are read only on success; on any error code the list is left untouched
                // and the code is returned.
                if (Error == NO_ERROR && entriesRead > 0)
                {
                    // The buffer is a contiguous array of level-specific structs, so entry i sits
                    // at lpBuffer + i * structsize, and the struct type must match the level that
                    // succeeded.
                    Type t = (level == 2) ? typeof(SHARE_INFO_2) : typeof(SHARE_INFO_1);
                    int structsize = System.Runtime.InteropServices.Marshal.SizeOf(t);
                    IntPtr itemp = lpBuffer;
                    for (int i = 0; i < entriesRead; i++, itemp += structsize)
                    {
                        if (level == 1)
                        {
                            SHARE_INFO_1 sit = (SHARE_INFO_1)System.Runtime.InteropServices.Marshal.PtrToStructure(itemp, t);
                            // Equality with Disk means that a disk share whose type also has the
                            // Special bit set is not equal to Disk and is skipped, as are
                            // printers, devices and IPC.
                            if (sit.ShareType != ShareType.Disk) continue;
                            if (!ExcludedShare(sit.NetName)) shares.Add(new TFShare(server, sit.NetName, String.Empty, sit.Remark));
                            
                        }
                        else
                        {                            
                            SHARE_INFO_2 sit = (SHARE_INFO_2)System.Runtime.InteropServices.Marshal.PtrToStructure(itemp, t);
                            if (sit.ShareType != ShareType.Disk) continue;
                            if (!ExcludedShare(sit.NetName)) shares.Add(new TFShare(server, sit.NetName, sit.Path, sit.Remark));
                        }                    

                    }
                }
            }
            finally
            {
                // Runs even if PtrToStructure throws, so the system buffer is released on every
                // path.
                if (IntPtr.Zero != lpBuffer) NetApiBufferFree(lpBuffer);
            }
            // Returns the raw status, for example 53 (ERROR_BAD_NETPATH), which
            // EnumerateLocalShares turns into an unreachable-server failure.
            return Error;


        }

        /// <summary>
        /// Fallback listing over WMI. It returns NO_ERROR on success, ERROR_ACCESS_DENIED when the
        /// message holds the access-denied HRESULT, ERROR_RPC_BLOCKED for RPC server unavailable, and
        /// ERROR_UNKNOWN for anything else.
        /// </summary>
        protected static int EnumerateSharesWMI(string ServerName, List<TFShare> shares, string UserName, string Password)
        {
            try
            {
                ManagementScope msPath;
                ConnectionOptions co;
                co = null;

                // Credentials are attached only for a remote host whose name differs, ignoring
                // case, from the local host name, because WMI does not accept explicit credentials
                // on a local connection.
                if (String.Compare(Dns.GetHostName(), ServerName, true) != 0)
                {
                    co = new ConnectionOptions();
                    co.Username = UserName;
                    co.Password = Password;
                    msPath = new ManagementScope(@"\\" + ServerName + @"\root\cimv2", co);
                }
                else
                {
                    msPath = new ManagementScope(@"\\.\root\cimv2");

                }



                // Connection or query failures throw and are mapped by the message checks in the
                // catch block.
                msPath.Connect();
                ObjectQuery oQuery = new ObjectQuery("SELECT * FROM win32_share ");
                ManagementObjectSearcher oSearch = new ManagementObjectSearcher(msPath, oQuery);
                ManagementObjectCollection oReturnCollection = oSearch.Get();

                foreach (ManagementObject oReturn in oReturnCollection)
                {
                    String Name = oReturn["Name"].ToString();
                    String Path = oReturn["Path"].ToString();
                    String Desc = "";
                    try
                    {
                        // Uses Description, then Caption when Description is empty; if reading
                        // either one throws, the inner catch keeps whatever Desc already holds,
                        // possibly "".
                        String oTmp = oReturn["Description"].ToString();
                        if (oTmp != null) Desc = oTmp;

                        if (String.IsNullOrEmpty(Desc))
                        {
                            oTmp = oReturn["Caption"].ToString();
                            if (oTmp != null) Desc = oTmp;
                        }
                    }
                    catch (System.Exception) { }
                    // Every share WMI returns is added, with no disk-type check and no
                    // ExcludedShare filter, unlike EnumerateSharesNT.
                    shares.Add(new TFShare(ServerName, Name, Path, Desc));

                   


                }
                return NO_ERROR;
            }
            catch (Exception ex)
            {

                // Matching is done on message text. Any message without either code falls through
                // to ERROR_UNKNOWN, and entries already added stay in the list.
                if (ex.Message.Contains("0x80070005"))
                {
                    return ERROR_ACCESS_DENIED;
                }
                if (ex.Message.Contains("0x800706BA"))
                {
                    return ERROR_RPC_BLOCKED;
                }
            }

            return ERROR_UNKNOWN;
        }

        public static bool IsLocalTrustNode(string Server)
        {
            // True only when Server names this host, ignoring case, and a NetShareEnum listing of
            // it succeeds.
            if (String.Compare(Dns.GetHostName(), Server, true) != 0) return false;

            List<TFShare> shares = new List<TFShare>();
            int rv = EnumerateSharesNT(Server, shares);
            if (rv == 0) return true;
            return false;

        }

        //This adds a share and makes sure its added in Active Directory
        public static bool AddShare(string ShareName, string ShareDesc,string Location){
            Trace.WriteLine("[TFSHareMgr][AddShare]:" + ShareName + "," + Location);
            String NShareName = ShareName;
            String Desc = ShareDesc;
            String loc = Location;
            // Describes a level-502 disk share. The null password and zero security descriptor are
            // passed through as they are.
            SHARE_INFO_502 si = new SHARE_INFO_502();

            si.shi502_netname = NShareName;
            si.shi502_type = SHARE_TYPE.STYPE_DISKTREE;
            si.shi502_remark = Desc;
            si.shi502_permissions = 0;
            // A value of -1 means no limit on concurrent connections.
            si.shi502_max_uses = -1;
            si.shi502_current_uses = 0;
            si.shi502_path = loc;
            si.shi502_passwd = null;
            si.shi502_reserved = 0;
            si.shi502_security_descriptor = IntPtr.Zero;
            UInt32 errParm = 0;

            // The null server adds the share on the local computer. Any non-zero status is traced
            // together with the index of the failing parameter, and false is returned.
            UInt32 nerr = NetShareAdd(null, 502, ref si, out errParm);
            if (nerr == 0) return true;
            else
            {
                Trace.WriteLine("[TFSHareMgr][AddShare]Failed:" + ShareName + "," + Location + "," + nerr + "," + errParm);
                return false;

            }


        }

        /// <summary>
        /// Sends the request through HostsMgrClient and returns its response string. If any
        /// exception occurs, the exception message is returned instead, so callers get a string
        /// either way.
        /// </summary>
        public static string CloudMonAddShare(string ShareName, string ShareDesc, string Location)
        {
            try
            {

                using (HostsMgrClient hm = new HostsMgrClient())
                {
                    // Allows up to 60 minutes for the remote call to finish.
                    hm.InnerChannel.OperationTimeout = new TimeSpan(0, 60, 0);
                    // The name, description and location are joined by newlines: "docs", "Team",
                    // "D:\docs" becomes "docs\nTeam\nD:\docs".
                    string VMResponse = hm.AddOrUpdateAccountSetting("addlocalshare", ShareName + "\n" + ShareDesc + "\n" + Location, "");

                    return VMResponse;

                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

        }

        /// <summary>
        /// Returns the list it is given; every successful path of EnumerateLocalShares passes its
        /// result through here.
        /// </summary>
        public static List<TFShare> DiscoverDFSForShares(List<TFShare> shares,string UserName,string Password)
        {
            return shares;
        }

        public static bool VerifyShare(string server, string ShareName, string UName, string Pwd, TFFileServer svr)
        {
            // Opens a connection to \\server\ShareName with the given credentials and reports
            // whether it connected; the connection is disposed when the using block ends.
            using (UNCConnection c = new UNCConnection(@"\\" + server + @"\" + ShareName, UName, (string)null, Pwd))
            { 
            
                return c.Connected;
            }

        }


        public static List<TFShare> EnumerateShares(string server, string UName, string Pwd, TFFileServer svr)
        {
            // Azure file servers return only their configured names, so the native and WMI listing
            // is not tried.
            if(svr!=null && svr.IsAzureFileServer){
                return EnumerateAzureShares(svr);
            }

            List<TFShare> shares = EnumerateLocalShares(server, UName, Pwd, svr);


            //Handle virtual shares
            if (svr != null && svr.Shares != null && svr.Shares.Count != 0)
            {
                // Guards the append below in case the listing returned no list.
                if (shares == null) shares = new List<TFShare>();
                foreach (string s in svr.Shares)
                {

                    // Named under svr.Name rather than the server argument. The "Virtual Share"
                    // description makes TFShare.DeleteDisplay visible for these rows.
                    shares.Add(new TFShare(svr.Name,s, String.Empty, "Virtual Share"));
                }

            }


            return shares;

        }

        public static List<TFShare> EnumerateLocalShares(string server, string UName, string Pwd, TFFileServer svr)
        {
            List<TFShare> shares = new List<TFShare>();
            int rv;

            // With either credential missing, the listing runs as the current identity, and any
            // failure is reported as AUTH_FAILED, whatever the error code was.
            if (String.IsNullOrEmpty(UName) || String.IsNullOrEmpty(Pwd))
            {
                rv = EnumerateSharesNT(server, shares);
                if (rv == TFShareMgr.NO_ERROR) return DiscoverDFSForShares(shares, UName, Pwd);

                throw new TFException("Failed to enumerate shares", FAILED_REASON.AUTH_FAILED);
            }

            // The IPC$ connection authenticates the session with the given credentials while
            // EnumerateSharesNT runs, and it is disposed right after.
            using (UNCConnection uc = new UNCConnection(@"\\" + server + @"\IPC$", UName, (string)null, Pwd))
            {
                rv = EnumerateSharesNT(server, shares);
            }

            if (rv == TFShareMgr.NO_ERROR) return DiscoverDFSForShares(shares, UName, Pwd);
            if (TFShareMgr.ERROR_BAD_NETPATH == rv) throw new TFException("File server cannot be contacted. Check if it is still running.", FAILED_REASON.FILESERVER_UNREACHABLE);
            // The list is still empty here, because EnumerateSharesNT adds entries only on
            // success.
            rv = EnumerateSharesWMI(server, shares, UName, Pwd);
            if (rv == TFShareMgr.NO_ERROR) return DiscoverDFSForShares(shares, UName, Pwd);
            if (rv == ERROR_ACCESS_DENIED) throw new TFException("Failed to enumerate shares", FAILED_REASON.AUTH_FAILED);

            // For other WMI failures, the list is returned as it is; it may be empty or hold
            // entries added before the exception.
            return shares;
        }

        public static List<TFShare> EnumerateAzureShares(TFFileServer svr)
        {
            // svr must be non-null; EnumerateShares calls this only after checking that.
            List<TFShare> shares = new List<TFShare>();
         
            if (svr.Shares == null || svr.Shares.Count == 0) return shares;
            foreach (string s in svr.Shares)
            {

                // Two configured names give two shares, each with the description that
                // TFShare.DeleteDisplay treats as deletable.
                shares.Add(new TFShare(svr.Name, s, String.Empty, "Azure File Server Share"));

            }

            return shares;

        }

        public static List<TFShare> EnumerateCloudShares(Guid TenantId)
        {
            List<TFShare> shares = new List<TFShare>();

            List<NamedValue> nvls;
            // Each setting's Name becomes the share name, and its Value is the XML that is parsed
            // into a descriptor.
            nvls = nvls = ClusterSettings.GetUserSettings(TenantId, "service_storage");
            if (nvls == null || nvls.Count == 0) return shares;

            foreach (NamedValue item in nvls)
            {
                VelteZoDescriptor gsd = new VelteZoDescriptor();
                gsd.fromXml(item.Value);
                if (gsd.IsCloudShare())
                    {
                        // Only cloud descriptors are kept; file-system shares are ignored here.
                        shares.Add(GetShareFromCloudStorage(item.Name, gsd));

                }
               

            }

            return shares;

        }

        public static List<TFShare> EnumeratePublishedShares(Guid TenantId)
        {
            List<TFShare> shares = new List<TFShare>();

            List<NamedValue> nvls = ClusterSettings.GetUserSettings(TenantId, "service_storage");
            if (nvls == null || nvls.Count == 0) return shares;

            // Shares are collected by ShareName using the supplied comparer, so the output follows
            // its ordering, not the settings order. Whether equal names can be stored side by side
            // depends on that comparer.
            SortedList<string, TFShare> Shash = new SortedList<string, TFShare>(new DuplicateKeyComparer<string>());

            foreach (NamedValue item in nvls)
            {
                VelteZoDescriptor gsd = new VelteZoDescriptor();
                gsd.fromXml(item.Value);
                
                // Cloud is checked first, so a descriptor that is both cloud and system is mapped
                // as cloud.
                if (gsd.IsCloudShare())
                {
                    TFShare sh = GetShareFromCloudStorage(item.Name, gsd);
                    Shash.Add(sh.ShareName, sh);
                    
                }
                else if (gsd.IsSysShare)
                {
                    
                    TFShare sh = GetShareFromFileSysStorage(item.Name, gsd);
                    Shash.Add(sh.ShareName, sh);
                    
                }

            }

            // Copies the values in key order.
            foreach (TFShare sh in Shash.Values) shares.Add(sh);

            return shares;

        }
//This allows us to not show some storage.
        public static List<TFShare> EnumeratePublishedSharesFiltered(Guid TenantId)
        {
            // Same mapping as EnumeratePublishedShares, except that some descriptors are dropped
            // by Guid.
            List<TFShare> shares = new List<TFShare>();
            List<NamedValue> nvls = ClusterSettings.GetUserSettings(TenantId, "service_storage");
            if (nvls == null || nvls.Count == 0) return shares;

            SortedList<string, TFShare> Shash = new SortedList<string, TFShare>(new DuplicateKeyComparer<string>());

            foreach (NamedValue item in nvls)
            {
                VelteZoDescriptor gsd = new VelteZoDescriptor();
                gsd.fromXml(item.Value);
                System.Diagnostics.Trace.WriteLine("[TFSHareMgr][EnumeratePublishedSharesFiltered]gsd.Guid:" + gsd.Guid);
                if (!String.IsNullOrEmpty(gsd.HostId)) { System.Diagnostics.Debug.WriteLine("[TFSHareMgr][EnumeratePublishedSharesFiltered]gsd.HostId:" + gsd.HostId); }
                // All Guid comparisons ignore case and use the brace-less form. A descriptor
                // matching this first Guid lands in an empty branch and is not added either.
                if (String.Compare(gsd.Guid, "EC598600-9C74-4D65-887B-6ECB75A80A17", true) == 0) {; }
                else
                {
                    // Descriptors with this Guid are always skipped.
                    if (String.Compare(gsd.Guid, "D6C14CE3-9C2A-4A10-BAA9-AA22B69CFFE0", true) == 0) { continue; }

                    if (String.Compare(gsd.Guid, "5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5", true) == 0)
                    {
                        // This Guid is kept only when HostId is set and differs from the listed
                        // value. An empty HostId or that value skips it.
                        if (String.IsNullOrEmpty(gsd.HostId) || String.Compare(gsd.HostId, "{8C1737B4-0778-4594-91CD-C6DD0511C6E5}", true) == 0)
                        {
                            continue;
                        }
                           
                    }

                    System.Diagnostics.Trace.WriteLine("[TFSHareMgr][EnumeratePublishedSharesFiltered]1");
                    if (gsd.IsCloudShare())
                    {
                        System.Diagnostics.Trace.WriteLine("[TFSHareMgr][EnumeratePublishedSharesFiltered]2");
                        TFShare sh = GetShareFromCloudStorage(item.Name, gsd);
                        Shash.Add(sh.ShareName, sh);

                    }
                    else if (gsd.IsSysShare)
                    {
                        System.Diagnostics.Trace.WriteLine("[TFSHareMgr][EnumeratePublishedSharesFiltered]3");
                        TFShare sh = GetShareFromFileSysStorage(item.Name, gsd);
                        Shash.Add(sh.ShareName, sh);

                    }
                }


            }
            // Copies the values in the comparer's order, as in EnumeratePublishedShares.
            foreach (TFShare sh in Shash.Values) shares.Add(sh);
            return shares;

        }

        /// <summary>
        /// Maps a file-system descriptor. UNC comes from AccessPoint and ServerName from FileSvr,
        /// and the settings name becomes ShareName while the descriptor's Name becomes the display
        /// name.
        /// </summary>
        public static TFShare GetShareFromFileSysStorage(string ShareName, VelteZoDescriptor gsd)
        {
            TFShare sh = new TFShare();
            sh.ShareName = ShareName;
            sh.DisplayShareName = gsd.Name;
            sh.UNC = gsd.AccessPoint;
            sh.ServerName = gsd.FileSvr;
            sh.MountDrive = gsd.DriveLetter;

            // This comparison is ordinal and case-sensitive, and it includes the braces. Only an
            // exact match overrides the icon; otherwise ShareIcon falls back through IsDFS, which
            // is false on a new TFShare.
            if (String.Compare(gsd.Guid, "{5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5}") == 0) sh.ShareIcon = "&#X15F";

            return sh;
        }

        /// <summary>
        /// Maps a cloud descriptor. The plugin segment of the endpoint decides Desc, ShareIcon and
        /// how UNC is formed.
        /// </summary>
        public static TFShare GetShareFromCloudStorage(string ShareName, VelteZoDescriptor gsd)
        {
            TFShare sh = new TFShare();

            string[] nsp = gsd.Endpoint.Split(new char[] { '/' });

            string PluginPath = nsp[nsp.Length - 3];
            //First set defaults
            sh.ShareIcon = "C";
            sh.ShareName = ShareName;
            sh.DisplayShareName = gsd.Name;
            // This marker makes TFShare.DisplayServerName show the fixed cloud label, and makes
            // UNCTextStyle hide the UNC text.
            sh.ServerName = "{Cloud File Server}";
            sh.MountDrive = gsd.DriveLetter;

            // Plugin names match ignoring case. An unknown plugin keeps the defaults with Desc and
            // UNC null, so TFShare.UNCStyle hides the row.
            if (String.Compare(PluginPath, "gladopens", true) == 0) { sh.Desc = "Open Stack"; sh.ShareIcon = "]"; }
            else if (String.Compare(PluginPath, "gladstor", true) == 0)
            {
                sh.UNC = gsd.Bucket;
                sh.Desc = "S3 Cloud Storage";
                sh.ShareIcon = "|";
            }
            else if (String.Compare(PluginPath, "googlestor", true) == 0)
            {
                sh.Desc = "Google Cloud Storage";
                sh.ShareIcon = "{";
                sh.UNC = gsd.Bucket;
            }
            else if (String.Compare(PluginPath, "gladazure", true) == 0)
            {
                sh.Desc = "Windows Azure";
                sh.ShareIcon = "[";
                sh.UNC = gsd.Bucket;

            }
            else if (String.Compare(PluginPath, "glads3clone", true) == 0)
            {
                // The host check is case-insensitive; only Desc and icon differ, and UNC is formed
                // the same way in both branches.
                if (!String.IsNullOrEmpty(gsd.AccessPoint) && gsd.AccessPoint.ToLower().Contains("s3.wasabisys.com"))
                {
                    sh.Desc = "Wasabi Storage";
                    sh.ShareIcon = "&#x148;";
                    // Bucket "b1" with access point "s3.example.com" gives "b1.s3.example.com".
                    sh.UNC = gsd.Bucket + "." + gsd.AccessPoint;
                }
                else
                {
                    sh.UNC = gsd.Bucket + "." + gsd.AccessPoint;

                    sh.Desc = "S3 Clone";
                    sh.ShareIcon = ";";
                }


            }
            else if (String.Compare(PluginPath, "wasabi", true) == 0)
            {
                sh.Desc = "Wasabi Storage";
                sh.ShareIcon = "&#x148;";
                sh.UNC = gsd.Bucket + "." + gsd.AccessPoint; 
            }
            else if (String.Compare(PluginPath, "gladbrasavex", true) == 0)
            {
                // Only Desc is set; UNC stays null, but the row remains visible because Desc is
                // not empty.
                sh.Desc = "Brasavex";
                
            }
            else if (String.Compare(PluginPath, "gladhp", true) == 0)
            {
                
                sh.Desc = "Open Stack with KeyStone";
                sh.UNC = gsd.Bucket;
                sh.ShareIcon = "]";
            }
            else if (String.Compare(PluginPath, "gladatmos2", true) == 0)
            {
                sh.Desc = "EMC ATMOS 2";
            }
            else if (String.Compare(PluginPath, "gladskydrive", true) == 0)
            {
                sh.Desc = "Microsoft OneDrive";
                sh.UNC = gsd.Bucket;
                sh.ShareIcon = "~";
            }

            else if (String.Compare(PluginPath, "googdrive", true) == 0)
            {
                sh.Desc = "Google Drive";
                sh.ShareIcon = "{";
            }
            else if (String.Compare(PluginPath, "dorritix", true) == 0)
            {
                sh.Desc = "Google Drive";
                sh.UNC = gsd.AccessPoint;
                sh.ShareIcon = "}";
            }



            return sh;


            
        }


        /// <summary>
        /// Pack = 1 lays fields out byte by byte, with inline fixed-length strings for the name and
        /// passwords.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct SHARE_INFO_50
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string NetName;
            public byte bShareType;

            public ushort Flags;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string Remark;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string Path;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public string PasswordRW;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public string PasswordRO;

            public ShareType ShareType
            {
                get
                {
                    return ((ShareType)(bShareType & 0x7F));
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct SHARE_INFO_1_9x
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string NetName;
            public byte Padding;
            public UInt16 bShareType;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string Remark;

            public ShareType ShareType
            {
                get
                {
                    return ((ShareType)(bShareType & 0x7FFF));
                }
            }
        }

        /// <summary>
        /// Derived values: NERR_UnknownDevDir = 2116, NERR_DuplicateShare = 2118, NERR_BufTooSmall
        /// = 2123.
        /// </summary>
        protected enum NetError : uint
        {
            NERR_Success = 0,
            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23),
        }

        /// <summary>
        /// Read from the level-1 NetShareEnum buffer; the field order must stay as the native
        /// layout, since PtrToStructure maps the fields by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct SHARE_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NetName;
            public ShareType ShareType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Remark;

        }

        /// <summary>
        /// Read from the level-2 NetShareEnum buffer; the field order and widths must match the
        /// native record, and its size sets the stride used in EnumerateSharesNT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct SHARE_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NetName;
            public ShareType ShareType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Remark;
            public Int32 Permissions;
            public Int32 MaxUsers;
            public Int32 CurrentUsers;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;
        }
        /// <summary>
        /// Passed by reference to NetShareAdd. C# structs are sequential by default, and the
        /// strings are marshaled as wide-character pointers.
        /// </summary>
        private struct SHARE_INFO_502
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_netname;
            public SHARE_TYPE shi502_type;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_remark;
            public int shi502_permissions;
            public int shi502_max_uses;
            public int shi502_current_uses;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_passwd;
            public int shi502_reserved;
            public IntPtr shi502_security_descriptor;
        };

        /// <summary>
        /// Used for the outgoing share record in AddShare, while ShareType is used when reading
        /// listings.
        /// </summary>
        protected enum SHARE_TYPE : uint
        {
            STYPE_DISKTREE = 0,
            STYPE_PRINTQ = 1,
            STYPE_DEVICE = 2,
            STYPE_IPC = 3,
            STYPE_TEMPORARY = 0x40000000,
            STYPE_SPECIAL = 0x80000000
        }


        /// <summary>
        /// Flags enum. A type may combine a base kind with Special, which is why
        /// EnumerateSharesNT's equality test against Disk rejects such shares.
        /// </summary>
        [FlagsAttribute]
        public enum ShareType : Int32
        {
            // These macros define the various valid disk share types.
            // They are used to define the "shi2_type" field of shared resources. 

            Disk = 0, // disk device 
            Printer = 1, // printer queue
            Device = 2, // communication device
            IPC = 3, // interprocess communication (IPC)
            /// <summary>
            /// unchecked is required because 0x80000000 exceeds Int32.MaxValue and becomes
            /// int.MinValue.
            /// </summary>
            Special = unchecked((int)0x80000000), //
        }

        /// <summary>
        /// Output record for WNetGetUniversalName at UNIVERSAL_NAME_INFO_LEVEL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        protected struct UNIVERSAL_NAME_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUniversalName;
        }

    }


}
