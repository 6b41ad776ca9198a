/*
 * Compares a device's local folder listing with its cloud folder listing and builds a tree that
 * keeps only out-of-sync entries and the folders leading to them. Constructing a ScanTask looks up
 * the device, loads name and extension filters, and starts WorkerFunc on a new thread. WorkerFunc
 * reads storage settings and the device's excluded folders, then calls ScanNode on the root.
 * ScanNode loads cloud entries, merges local entries into the same dictionary to set each status,
 * and descends into folders, some on extra threads limited by a static counter shared by all
 * tasks. Tasks are kept in a static dictionary keyed by instance id and folder name, and callers
 * read status, counters and the current path while the scan runs. UserPolicyEngine loads
 * legal-hold policies from user settings and returns those that apply to a path and its tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml.Serialization;
using VelteZo;


namespace user
{
    /// <summary>
    /// One scan of one attached folder on one device; its public fields are written by the scan
    /// threads and read by callers while the scan is running, so counts and status can change
    /// between two reads.
    /// </summary>
    public class ScanTask
    {
        public string mInstanceId = "";
        public string mAttachedFolderName = "";
        /// <summary>
        /// Cloud path that listings start from; it begins as the attached folder name and changes
        /// only for the store whose Guid matches the fixed value in LoadAttachedFolders.
        /// </summary>
        public string mCloudRoot = "";
        /// <summary>
        /// Stays null when GetDevice finds nothing; LoadCloudNodes then returns false and the whole
        /// scan ends as failed.
        /// </summary>
        public GladDBDeviceNode mDevice = null;
        Thread oThread = null;
        public string mResult = "";
        /// <summary>
        /// Set to scanning by the constructor and then to succeed or failed by WorkerFunc.
        /// </summary>
        public SyncScanStatus mStatus = SyncScanStatus.unknown;
        public SyncFileNode mRootNode = null;
        public DateTime mStartTime = DateTime.Now;
        /// <summary>
        /// These three counters are raised with Interlocked because several threads can scan
        /// different subtrees of the same task at once.
        /// </summary>
        public long mFileCount = 0;
        public long mFolderCount = 0;
        public long mOutSyncCount = 0;
        /// <summary>
        /// Relative path of the folder most recently entered; with several threads it is whichever
        /// thread wrote last.
        /// </summary>
        public string mCurTask = "";

        // Thread 
        static int RunningThreadCount = 0; 
        /// <summary>
        /// Static, so the cap of five extra scan threads is shared by every ScanTask in the
        /// process; RunningThreadCount is only changed under pLock.
        /// </summary>
        static int MaxRunningThreadCount = 5; 
        static readonly object pLock = new object();

        /// <summary>
        /// When true, an entry found both in the cloud and locally is marked synced without
        /// comparing times or sizes.
        /// </summary>
        public bool mMissingOnly = true;

        /// <summary>
        /// Full local paths from the device's GetExcluded reply, matched exactly and with case in
        /// IsExcldued.
        /// </summary>
        public List<string> mExcludedFolderList = new List<string>();
        /// <summary>
        /// Local root name of the matching store; IsExcldued puts it in front of each relative
        /// path.
        /// </summary>
        public string mLocalRootName = "";
        // Filters
        Dictionary<string, string> mExcludedFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both filters ignore case: mExcludedFilter is keyed by extension with its leading dot, so
        /// ".TMP" matches ".tmp", and mDisableFileList is keyed by bare file name.
        /// </summary>
        Dictionary<string, string> mDisableFileList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // for shared
        public string mServoPrefix = "";

        /// <summary>
        /// Starts the scan before returning. An exception from building the Guid or from
        /// LoadFilters is swallowed, so the scan can run with only part of the filters or none.
        /// </summary>
        public ScanTask(string InstanceId, string AttachedFolderName, bool MissingOnly)
        {
            mInstanceId = InstanceId;
            mAttachedFolderName = AttachedFolderName;
            mCloudRoot = AttachedFolderName;

            mDevice = GladDBDevices.GetDevice(InstanceId);
            mMissingOnly = MissingOnly;

            if (mDevice != null)
            {
                try
                {
                    LoadFilters(new Guid(mDevice.DomainId));
                }
                catch (Exception)
                { }
            }

            // The root is marked synced, so it is of interest only through its children.
            mRootNode = new SyncFileNode();
            mRootNode.Name = "root";
            mRootNode.Status = SyncNodeStatus.synced;
            mStatus = SyncScanStatus.scanning;

            // Started last, after every field is set, because WorkerFunc reads them on the new
            // thread.
            oThread = new Thread(new ThreadStart(WorkerFunc));
            oThread.Start();
        }

        /// <summary>
        /// Fills the built-in extension list, then adds the policy list or the two defaults, then
        /// the built-in and policy file names. Add would throw on a duplicate key, so the policy
        /// entries are checked with ContainsKey first.
        /// </summary>
        private void LoadFilters(Guid DomainId)
        {
            mExcludedFilter.Add(".lnk", ".lnk");
            mExcludedFilter.Add(".xlk", ".xlk");
            mExcludedFilter.Add(".SA~X", ".SA~X");
            mExcludedFilter.Add(".lck", ".lck");
            mExcludedFilter.Add(".sza~lock", ".sza~lock");
            mExcludedFilter.Add(".open", ".open");
            mExcludedFilter.Add(".pdnbak", ".pdnbak");
            mExcludedFilter.Add(".crdownload", ".crdownload");
            mExcludedFilter.Add(".pdnsave", ".pdnsave");
            mExcludedFilter.Add(".dbl", ".dbl");      // dwbkup64.mdb.dbl8
            mExcludedFilter.Add(".$$", ".$$");      
            mExcludedFilter.Add(".tmp", ".tmp");      
            mExcludedFilter.Add(".partial", ".partial");
            mExcludedFilter.Add(".ds$", ".ds$");
            mExcludedFilter.Add(".s$$", ".s$$");
            mExcludedFilter.Add(".laccdb", ".laccdb");
            mExcludedFilter.Add(".idlk", ".idlk");
            mExcludedFilter.Add(".vsdx", ".vsdx");

            try
            {
                string Exts = ClusterSettings.GetSingleUserSetting(DomainId, "DropExcludeList@2", "group_policy");
                // Only when the policy has no list are .ldb and .pst excluded; a non-empty policy
                // list takes their place instead of adding to them.
                if (string.IsNullOrEmpty(Exts))
                {
                    if (!mExcludedFilter.ContainsKey(".ldb")) mExcludedFilter.Add(".ldb", ".ldb");
                    if (!mExcludedFilter.ContainsKey(".pst")) mExcludedFilter.Add(".pst", ".pst");
                }
                else
                {
                    // The list is written as bracketed items: removing "[" and splitting on "]"
                    // turns "[.abc][.xyz]" into ".abc", ".xyz" and a trailing empty string, which
                    // is skipped.
                    Exts = Exts.Replace("[", "");
                    string[] arExt = Exts.Split(']');

                    foreach (string ext in arExt)
                    {
                        string wext = ext.Trim();
                        if (string.IsNullOrEmpty(wext))
                            continue;

                        if (!mExcludedFilter.ContainsKey(wext)) mExcludedFilter.Add(wext, wext);
                    }
                }
            }
            catch (Exception)
            {
            }
           
            mDisableFileList.Add("thumbs.db", "thumbs.db");
            mDisableFileList.Add("folder.gif", "folder.gif");
            mDisableFileList.Add("folder.jpg", "folder.jpg");
            mDisableFileList.Add("desktop.ini", "desktop.ini");
            try
            {
                // Names are separated by ":"; each is trimmed, and names already present in any
                // letter case, such as the four built-in ones, are skipped.
                string DisablePutList = ClusterSettings.GetSingleUserSetting(DomainId, "DisablePutList@2", "group_policy");
                if (!string.IsNullOrEmpty(DisablePutList))
                {
                    string[] DisableFiles = DisablePutList.Split(':');
                    foreach (string RelName in DisableFiles)
                    {
                        string WRelName = RelName.Trim();
                        if (string.IsNullOrEmpty(WRelName))
                            continue;
                        
                        if (mDisableFileList.ContainsKey(WRelName))
                        {
                            continue;
                        }
                        try
                        {
                            // The key is the trimmed name and the value the untrimmed text;
                            // lookups use only the key.
                            mDisableFileList.Add(WRelName, RelName);
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Decides on the last path segment only. For "a/b/report.TMP" the segment is "report.TMP"
        /// and the extension ".TMP", which matches ".tmp"; "Makefile" has no dot and is kept unless
        /// a name rule matches it.
        /// </summary>
        private bool IsTempFile(string FileName)
        {
            FileName = FileName.Replace("\\", "/");
            string OnlyFileName = FileName;

            int posSep = FileName.LastIndexOf('/');
            if (posSep != -1)
                OnlyFileName = FileName.Substring(posSep + 1);

            // Any name starting with a dot is treated as temporary, whatever its extension.
            if (OnlyFileName.StartsWith("."))
                return true;

            if (IsExcludedFile(OnlyFileName))
                return true;

          
            int posD = OnlyFileName.LastIndexOf('.');
            if (posD < 0)
                return false;
            
            string Ext = OnlyFileName.Substring(posD);
            return IsExcludedExt(Ext);
        }


        /// <summary>
        /// The pattern tests are case-sensitive substring and prefix checks, while the disable-list
        /// lookup ignores case.
        /// </summary>
        private bool IsExcludedFile(string RelName)
        {
            if (RelName.Contains("~salx"))
                return true;

            if (RelName.Contains("~SA~X"))
                return true;

            if (RelName.StartsWith("~$"))
                return true;

            if (RelName.Contains(".rdg.new"))
                return true;

            if (RelName.Contains(".rdg.old"))
                return true;

            if (mDisableFileList.ContainsKey(RelName))
                return true;

            return false;
        }

        /// <summary>
        /// Ext includes the leading dot, and the length checks count it: ".ind" followed by more
        /// than eight characters, or ".bak" followed by more than six, is excluded, so plain ".bak"
        /// (length 4) is not caught by these rules.
        /// </summary>
        private bool IsExcludedExt(string Ext)
        {
            string wExt = Ext.ToLower();

            if (wExt.StartsWith("vbm_") && Ext.Contains("_tmp"))
                return true;

            if (wExt.StartsWith(".ind") && Ext.Length > 12)
                return true;


            if (wExt.StartsWith(".bak") && Ext.Length > 10)
                return true;

            if (wExt.StartsWith(".dwl"))
                return true;

            if (wExt.StartsWith(".rgt"))
                return true;

            if (wExt.StartsWith(".wbk"))
                return true;

            if (wExt.StartsWith(".gcd"))
                return true;

            // Final exact lookup in the extension filter, which ignores case.
            if (mExcludedFilter.ContainsKey(Ext))
                return true;

            return false;
        }

        /// <summary>
        /// Finds the storage entry for this device and attached folder to set mLocalRootName and,
        /// in some cases, mCloudRoot and mServoPrefix. If the device or user cannot be found these
        /// fields keep their defaults.
        /// </summary>
        protected void LoadAttachedFolders()
        {
            GladDevice odev = new GladDevice(mInstanceId, "");

            odev.GetDeviceVer();

            GladDBDeviceNode dnode = GladDBDevices.GetDevice(odev.InstanceId);
            if (dnode == null)
                return;

            LoginResult lr = FenlaLix.GetUserById(new Guid(dnode.UserId));
            if (lr == null || !lr.Success)
            {
                return;
            }

            List<NamedValue> allClusterStore = null;
            // Admins and delegated admins read the domain-wide storage settings; other users read
            // only their own.
            if (lr.User.IsAdmin || GladCloudDomain.isDelegatedAdmin(lr.User.DomainId, lr.User.Email))
                allClusterStore = ClusterSettings.GetUserSettings(lr.User.DomainId, "service_storage");

            else
                allClusterStore = ClusterSettings.GetUserSettings(lr.User.UserGuid, "service_storage");

            List<NamedValue> allStores = new List<NamedValue>();
            foreach (NamedValue nv in allClusterStore)
            {
                // The home storage entry is never considered a match.
                if (nv.Name == Common.HomeStorageServiceString)
                    continue;

                try
                {
                    VelteZoDescriptor store = new VelteZoDescriptor();
                    // A value that fails to parse throws into the catch below, so that entry is
                    // skipped and the loop goes on.
                    store.fromXml(nv.Value);

                    store.NameAlias = store.Name;

                    if (TallanorCloud.IsServoEdition() && TallanorCloud.UserServerView())
                    {
                        // Either the descriptor name or the setting name may match, but the prefix
                        // is set only for a cloud share; LocalDirEx puts it in front of every
                        // local path.
                        if ((string.Compare(store.Name, mAttachedFolderName) == 0 || string.Compare(nv.Name, mAttachedFolderName) == 0) && store.IsCloudShare())
                        {
                            mServoPrefix = "/Cloud File Server";
                        }
                    }

                    // Not Encrypted File System or Shared Or Workspace
                    if (string.Compare(store.HostId, odev.InstanceId, true) == 0 && string.Compare(store.Name, mAttachedFolderName) == 0)
                    {
                        // Only a store with this fixed Guid moves mCloudRoot to the store's
                        // folder; other matching stores keep the attached folder name as the cloud
                        // root.
                        if (string.Compare(store.Guid, "EC598600-9C74-4D65-887B-6ECB75A80A17", true) == 0)
                            mCloudRoot = store.Folder;

                        mLocalRootName = store.Loc;
                        // The first store hosted on this device with the same name wins; the host
                        // compare ignores case, the name compare does not.
                        break;
                    }
                }
                catch (Exception)
                { }

            }
        }

        /// <summary>
        /// Must run before any ScanNode call, because the scan reads mLocalRootName, mCloudRoot,
        /// mServoPrefix and mExcludedFolderList. A null or failed reply, or a reply of "*", leaves
        /// the excluded list empty.
        /// </summary>
        protected void LoadFolderList()
        {
            LoadAttachedFolders();

            GladDevice odev = new GladDevice(mInstanceId, "");

            NodeResponseResult res = odev.DeviceCmd("GetExcluded", "GetExcluded");
            if (res == null)
                return;

            if (!res.Success)
            {
                return ;
            }

            if (!string.IsNullOrEmpty(res.CmdResult) && res.CmdResult != "*")
            {
                // Each line is added as it stands, so empty lines become empty entries that match
                // no path.
                string[] arNames = res.CmdResult.Split('\n');
                foreach (string Name in arNames)
                {
                    mExcludedFolderList.Add(Name);
                }
            }
        }

        /// <summary>
        /// The final status depends only on the root ScanNode result; results of child scans are
        /// not checked, and a subfolder that cannot be listed appears in the tree with status
        /// scanfailed.
        /// </summary>
        public void WorkerFunc()
        {
            LoadFolderList();

            if (ScanNode(mRootNode, ""))
            {
                mStatus = SyncScanStatus.succeed;
            }
            else
            {
                mStatus = SyncScanStatus.failed;
            }
        }

        /// <summary>
        /// Builds root name + "\" + relative path with "/" turned into "\" and needs an exact,
        /// case-sensitive match. Root "Share" with "a/b" gives "Share\a\b", and the root itself
        /// gives "Share\" with a trailing separator.
        /// </summary>
        bool IsExcldued(string path)
        {
            if (mExcludedFolderList == null)
                return false;

            if (mExcludedFolderList.Count == 0)
                return false;

            if (string.IsNullOrEmpty(mLocalRootName))
                return false;

            path = mLocalRootName + "\\" + path;
            path = path.Replace("/", "\\");

            foreach (string Path in mExcludedFolderList)
            {
                if (string.Compare(Path, path) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reports empty unless it finds a file or a non-empty subfolder anywhere below. A null or
        /// failed listing counts as empty, and a name ending in ".LCK" (case-sensitive) counts as
        /// empty without a listing. Unlike LoadCloudNodes, deleted, temporary and zero-size entries
        /// are not filtered out here, so any such file makes the folder non-empty.
        /// </summary>
        bool IsCloudFolderEmpty(string BaseRelUri)
        {
            if (BaseRelUri.EndsWith(".LCK"))
                return true;

            string CurRootFolder = mCloudRoot;
            if (!string.IsNullOrEmpty(BaseRelUri))
                CurRootFolder = CurRootFolder + "/" + BaseRelUri;

            GladDBDeviceNode oDevice = mDevice;

            DirResult dr = DirEx(new Guid(oDevice.UserId), CurRootFolder);
            if (dr == null)
            {
                return true;
            }
            if (!dr.Success)
            {
                return true;
            }

            if (dr.Contents == null || dr.Contents.Count == 0)
                return true;

            foreach (FileNode f in dr.Contents)
            {
                if (f.IsFolder)
                {
                    // Recurses with the same rules, so one file deep in the tree is enough to stop
                    // the walk and return false.
                    if (!IsCloudFolderEmpty(BaseRelUri + "/" + f.Key))
                        return false;
                }
                else
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Looks at this folder's own listing only: any entry, even an empty subfolder or a
        /// zero-size file, makes it non-empty. A null or failed listing counts as non-empty, the
        /// opposite of the cloud check, so a local-only folder that cannot be read is still
        /// reported.
        /// </summary>
        bool IsLocalFolderEmpty(string BaseRelUri)
        {
            if (BaseRelUri.EndsWith(".LCK"))
                return true;

            DirResult dr = LocalDirEx(BaseRelUri);
            if (dr == null)
            {
                Trace.WriteLine("[ScanNode]LoadLocalNodes, null:" + BaseRelUri);
                return false;
            }

            if (!dr.Success)
            {
                Trace.WriteLine("[ScanNode]LoadLocalNodes, failed:" + BaseRelUri);
                return false;
            }

            if (dr.Contents == null || dr.Contents.Count == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Fills BaseNode.ChildNodes with the out-of-sync entries under one folder and recurses
        /// into folders present on both sides. Returns false only when a load returns false; a
        /// listing failure sets BaseNode.Status to scanfailed and returns true with ChildNodes
        /// empty.
        /// </summary>
        private bool ScanNode(SyncFileNode BaseNode, string BaseRelUri)
        {
            // Ignores case, so "A.txt" in the cloud and "a.txt" locally become one entry, and the
            // cloud load must run first because the local load decides status by finding cloud
            // entries here.
            Dictionary<string, SyncFileNode> mItems = new Dictionary<string, SyncFileNode>(StringComparer.OrdinalIgnoreCase);
                
            // Set before any early return so the caller can always read ChildNodes.Count.
            BaseNode.ChildNodes = new List<SyncFileNode>();
            // Counts every folder entered, including the root and excluded folders.
            Interlocked.Increment(ref mFolderCount);

            lock (this)
            {
                mCurTask = BaseRelUri;
            }

            Trace.WriteLine("[ScanNode]Scan Node:"+BaseRelUri);

            // An excluded folder keeps its synced status and has no children, so the caller does
            // not add it to the tree.
            if (IsExcldued(BaseRelUri)) // Ignore the exlcuded nodes
            {
                 Trace.WriteLine("[ScanNode]Scan Node,ex cldued:"+BaseRelUri);
                return true;
            }

            // load the cloud folder
            if (!LoadCloudNodes(BaseNode, BaseRelUri, mItems))
            {
                Trace.WriteLine("[ScanNode]failed to load cloud node:"+BaseRelUri);
                return false;
            }


            if (BaseNode.Status == SyncNodeStatus.scanfailed)
            {
                Trace.WriteLine("[ScanNode]Scan Node, scan failed:"+BaseRelUri);
                return true;
            }

            // load the local folder into the mItems

            if (!LoadLocalNodes(BaseNode, BaseRelUri, mItems))
            {
                Trace.WriteLine("[ScanNode]Scan Node, failed to load local node:"+BaseRelUri);
                return false;
            }

            if (BaseNode.Status == SyncNodeStatus.scanfailed)
            {
                Trace.WriteLine("[ScanNode]Scan failed aftrer local:" + BaseRelUri);
                return true;
            }


            List<SyncFileNode> AsyncScanNodes = new List<SyncFileNode>();
            // The first folder found on both sides is scanned on this thread; later ones go to
            // extra threads while the shared cap allows, and otherwise run here as well.
            bool syncFirstChild = true;

            // scan the child folder
            foreach (SyncFileNode f in  mItems.Values)
            {
                // At the root the child path is just its name; below it, for example, "a" and
                // "b.txt" give "a/b.txt".
                string aBaseRelUri = BaseRelUri;
                if (!string.IsNullOrEmpty(BaseRelUri))
                    aBaseRelUri += "/";

                aBaseRelUri += f.Name;
                if (f.IsFolder)
                {

                    // Folders on one side only are not descended into; they are added and counted
                    // once only when the emptiness check finds content.
                    if (f.Status == SyncNodeStatus.cloudonly)
                    {
                        // Guess if the folder is empty..
                        Trace.WriteLine("[ScanNode]Scan Node, cloud only:" + aBaseRelUri);
                        if (!IsCloudFolderEmpty(aBaseRelUri))
                        {
                            Trace.WriteLine("[ScanNode]Scan Node, cloud only, not empty:" + aBaseRelUri);
                            Interlocked.Increment(ref mOutSyncCount);
                            BaseNode.ChildNodes.Add(f);
                        }
                    }
                    else if (f.Status == SyncNodeStatus.localonly)
                    {
                        if (!IsLocalFolderEmpty(aBaseRelUri))
                        {
                            Trace.WriteLine("[ScanNode]Scan Node, local only, not empty:" + aBaseRelUri);
                            Interlocked.Increment(ref mOutSyncCount);
                            BaseNode.ChildNodes.Add(f);
                        }
                    }
                    else
                    {
                        if (syncFirstChild)
                        {
                            syncFirstChild = false;

                            ScanNode(f, aBaseRelUri);
                            // A folder is kept when its own scan failed or when it has out-of-sync
                            // entries below it.
                            if (f.Status != SyncNodeStatus.synced || f.ChildNodes.Count > 0)
                                BaseNode.ChildNodes.Add(f);
                        }
                        else
                        {
                            if (AsyncScan(f, aBaseRelUri))
                            {
                                AsyncScanNodes.Add(f);
                            }
                            else
                            {
                                ScanNode(f, aBaseRelUri);
                                if (f.Status != SyncNodeStatus.synced || f.ChildNodes.Count > 0)
                                    BaseNode.ChildNodes.Add(f);
                            }

                        }

                    }
                  
                }
                else
                {
                    // A file is changed
                    if (f.Status != SyncNodeStatus.synced)
                    {
                        // Every status other than synced counts here; folders raise mOutSyncCount
                        // only when they are on one side only, not when they contain out-of-sync
                        // files.
                        Trace.WriteLine("[ScanNode]Scan Node, out of sync file:" + aBaseRelUri+","+f.Status);
                        Interlocked.Increment(ref mOutSyncCount);
                        BaseNode.ChildNodes.Add(f);
                    }
                }              
            }

            // async wait
            foreach (SyncFileNode f in AsyncScanNodes)
            {
                // Joining keeps this method from returning before its thread children finish, so
                // the tree is complete when WorkerFunc sets the final status. These children are
                // appended after the inline ones, so ChildNodes does not follow listing order.
                f.oThread.Join();
                if (f.Status != SyncNodeStatus.synced || f.ChildNodes.Count > 0)
                    BaseNode.ChildNodes.Add(f);
            }

            return true;
        }


        /// <summary>
        /// Lists the cloud folder under mCloudRoot and adds each kept entry as cloudonly. Returns
        /// false only when there is no device; a null or failed listing marks BaseNode scanfailed
        /// and returns true.
        /// </summary>
        bool LoadCloudNodes( SyncFileNode BaseNode, string BaseRelUri, Dictionary<string, SyncFileNode> Items)
        {

            string CurRootFolder = mCloudRoot;

            if (!string.IsNullOrEmpty(BaseRelUri))
                CurRootFolder = CurRootFolder + "/" + BaseRelUri;

            GladDBDeviceNode oDevice = mDevice;
            if (oDevice == null)
                return false;

            Trace.WriteLine("[ScanNode]LoadCloudNodes:" + CurRootFolder);

            DirResult dr = DirEx(new Guid(oDevice.UserId), CurRootFolder);
           
            if (dr == null)
            {
                Trace.WriteLine("[ScanNode]LoadCloudNodes, null:" + CurRootFolder);
                BaseNode.Status = SyncNodeStatus.scanfailed;
                return true;
            }

            if (!dr.Success)
            {
                Trace.WriteLine("[ScanNode]LoadCloudNodes, failed:" + CurRootFolder+","+dr.Reason);
                BaseNode.Status = SyncNodeStatus.scanfailed;
                return true;
            }

            foreach (FileNode f in dr.Contents)
            {
                Trace.WriteLine("[ScanNode]LoadCloudNodes, found:" + CurRootFolder + "," + f.Key);

                // A key seen twice, such as across listing pages, keeps its first entry.
                if (Items.ContainsKey(f.Key))
                {
                    Trace.WriteLine("[ScanNode]LoadCloudNodes, exists:" + CurRootFolder+"," + f.Key);
                    continue;
                }

                // Entries whose last operation is 'd' are left out, as if absent from the cloud.
                if (f.LastOp == 'd')
                {
                    Trace.WriteLine("[ScanNode]LoadCloudNodes, deleyed:" + CurRootFolder + "," + f.Key);
                    continue;
                }

                if (IsTempFile(f.Key))
                {
                    Trace.WriteLine("[ScanNode]LoadCloudNodes, temp file:" + CurRootFolder + "," + f.Key);
                    continue;
                }



                if (!f.IsFolder)
                {
                    // Zero-size cloud files are dropped, just as LoadLocalNodes drops zero-size
                    // local files.
                    if (f.Size == 0)
                    {
                        continue;
                    }
                }


                SyncFileNode sf = new SyncFileNode();
                sf.Name = f.Key;
                sf.Status = SyncNodeStatus.cloudonly;
                sf.IsFolder = f.IsFolder;

                if (!sf.IsFolder)
                {
                    try
                    {
                        // If the time cannot be parsed, CloudModifyTime stays DateTime.MinValue,
                        // so any parsed local time counts as newer.
                        sf.CloudModifyTime = DateTime.Parse(f.LastModified);
                    }
                    catch (Exception)
                    { }

                    sf.CloudSize = f.Size;
                    // Files are counted here and for local-only files, so a file present on both
                    // sides is counted once.
                    Interlocked.Increment(ref mFileCount);
                }

                Items[f.Key] = sf;
            }

            return true;
        }

        /// <summary>
        /// Merges the local listing into Items: a name already there updates that cloud entry's
        /// status, any other name becomes a localonly entry. Always returns true; a null or failed
        /// listing marks BaseNode scanfailed.
        /// </summary>
        bool LoadLocalNodes(SyncFileNode BaseNode, string BaseRelUri, Dictionary<string, SyncFileNode> Items)
        {

            Trace.WriteLine("[ScanNode]LoadLocalNodes:"+BaseRelUri);

            DirResult dr = LocalDirEx(BaseRelUri);
            if (dr == null)
            {
                Trace.WriteLine("[ScanNode]LoadLocalNodes, null:"+BaseRelUri);
                BaseNode.Status = SyncNodeStatus.scanfailed;
                return true;
            }

            if (!dr.Success)
            {
                Trace.WriteLine("[ScanNode]LoadLocalNodes, failed:"+BaseRelUri);
                BaseNode.Status = SyncNodeStatus.scanfailed;
                return true;
            }

            foreach (FileNode f in dr.Contents)
            {
                Trace.WriteLine("[ScanNode]LoadLocalNodes, found:" + BaseRelUri + "," +f.Key);

                // Zero-size files are dropped before the temporary-file check.
                if (!f.IsFolder && f.Size == 0)
                {
                    Trace.WriteLine("[ScanNode]LoadLocalNodes, empty file:" + BaseRelUri + "," + f.Key);
                    continue;
                }

                if (IsTempFile(f.Key))
                {
                    Trace.WriteLine("[ScanNode]LoadLocalNodes, temp file:" + BaseRelUri + "," + f.Key);
                    continue;
                }

               

                if (Items.ContainsKey(f.Key))
                {
                    Trace.WriteLine("[ScanNode]LoadLocalNodes, exists in cloud:" + BaseRelUri + "," + f.Key);

                    // Exists ..

                    SyncFileNode oNode = Items[f.Key];

                    // Skips all time and size checks, so only entries missing on one side stay out
                    // of sync.
                    if (mMissingOnly)
                    {
                        Trace.WriteLine("[ScanNode]LoadLocalNodes, misisng only:" + BaseRelUri + "," + f.Key);
                        oNode.Status = SyncNodeStatus.synced;
                        continue;
                    }

                    // A folder on both sides is synced here; ScanNode then descends into it to
                    // look at its contents.
                    if (f.IsFolder)
                    {
                        Trace.WriteLine("[ScanNode]LoadLocalNodes, synced folder:" + BaseRelUri + "," + f.Key);
                        oNode.Status = SyncNodeStatus.synced;
                    }
                    else
                    {
                        // Local times come from LocalDirEx as UTC in "u" format. A local file
                        // whose time could not be parsed has a null LastModified, and
                        // LocalModifyTime then stays at DateTime.MinValue.
                        DateTime LocalTime;
                        if (DateTime.TryParse(f.LastModified, out LocalTime))
                            oNode.LocalModifyTime = LocalTime;
                        oNode.LocalSize = f.Size;

                        // Times less than two minutes apart count as synced only when sizes are
                        // equal: cloud 10:00:00 and local 10:01:30 with the same size give synced,
                        // 10:03:00 gives localnewer, and any size difference keeps the newer
                        // status however close the times are.
                        if (oNode.LocalModifyTime > oNode.CloudModifyTime)
                        {
                            oNode.Status = SyncNodeStatus.localnewer;

                            if (f.Size == oNode.CloudSize)
                            {
                                if ((oNode.LocalModifyTime - oNode.CloudModifyTime).TotalMinutes < 2)
                                    oNode.Status = SyncNodeStatus.synced;
                            }
                        }
                        else if (oNode.LocalModifyTime < oNode.CloudModifyTime)
                        {
                            oNode.Status = SyncNodeStatus.cloudnewer;

                            if (f.Size == oNode.CloudSize)
                            {
                                if ((oNode.CloudModifyTime - oNode.LocalModifyTime).TotalMinutes < 2)
                                    oNode.Status = SyncNodeStatus.synced;
                            }
                        }
                        else
                        {
                            // Exactly equal times give synced even when the sizes differ.
                            oNode.Status = SyncNodeStatus.synced;
                        }
                    }


                    Trace.WriteLine("[ScanNode]LoadLocalNodes, exists in cloud:" + BaseRelUri + "," + f.Key + ","+oNode.Status);

                    continue;
                }

                // A name not found among the cloud entries is local-only.
                SyncFileNode sf = new SyncFileNode();
                sf.Name = f.Key;
                sf.Status = SyncNodeStatus.localonly;
                sf.IsFolder = f.IsFolder;

                if (!sf.IsFolder)
                {
                    Interlocked.Increment(ref mFileCount);
                    sf.LocalSize = f.Size;
                    DateTime LocalTime;
                    if (DateTime.TryParse(f.LastModified, out LocalTime))
                        sf.LocalModifyTime = LocalTime;
                }

                // Entries flagged Tier1Only or with bit value 2 set in Attribute are kept out of
                // Items, so they never appear in the tree, though a file among them has already
                // been counted.
                if (f.Tier1Only || (f.Attribute & 2) == 2)
                {
                    Trace.WriteLine("[ScanNode]LoadLocalNodes, tier 1 only:" + BaseRelUri + "," + f.Key);

                    sf.Status = SyncNodeStatus.synced;
                }
                else
                {
                    Items[f.Key] = sf;
                }

                Trace.WriteLine("[ScanNode]LoadLocalNodes, not in cloud:" + BaseRelUri + "," + f.Key+","+sf.Status);
            }

            return true;
        }

        /// <summary>
        /// Asks the device for the local listing and parses one entry per line from tab-separated
        /// fields: name, folder flag ("1" means folder), size, Windows file time, and optionally
        /// attributes and a tier flag. Lines with fewer than four fields, such as a trailing empty
        /// line, are skipped.
        /// </summary>
        DirResult LocalDirEx(string BaseRelUri)
        {
            DirResult dr = new DirResult();

            // With no prefix, folder "Docs" and relative path "a/b" give "/Docs/a/b"; with the
            // prefix set they give "/Cloud File Server/Docs/a/b".
            string BaseContainer = mServoPrefix +"/"+ mAttachedFolderName;
            if (!string.IsNullOrEmpty(BaseRelUri))
                BaseContainer = BaseContainer + "/" + BaseRelUri;

            GladDevice odev = new GladDevice(mInstanceId, "");

            NodeResponseResult res = odev.DeviceCmd("ListLocalDirEx", BaseContainer);
            if (res == null)
            {
                dr.Success = false;
                dr.Reason = "Result is NULL";
                return dr;
            }

            // A failed reply returns with Success left false and Contents null, carrying the
            // device's reason.
            if (!res.Success || res.CmdResult == null)
            {
                dr.Reason = res.Reason;
                return dr;
            }

            dr.Contents = new List<FileNode>();

            string[] arContents = res.CmdResult.Split('\n');
            foreach (string v in arContents)
            {
                string[] ar = v.Split('\t');
                if (ar.Length < 4)
                {
                    continue;
                }

                FileNode f = new FileNode();
                f.Key = ar[0];

                if (ar[1] == "1")
                    f.IsFolder = true;
                else
                    f.IsFolder = false;

                f.Size = long.Parse(ar[2]);

                // Conver to Universal Time
                try
                {
                    // FromFileTime gives local time, which is turned into UTC and written with the
                    // sortable "u" pattern ending in "Z".
                    DateTime dt = DateTime.FromFileTime(long.Parse(ar[3]));
                    dt = dt.ToUniversalTime();
                    f.LastModified = dt.ToString("u");
                }
                catch (Exception)
                {
                    Trace.WriteLine("[scan]failed to parse:" + f.Key + "," + ar[3]);
                }

                // Attribute and tier flag are read only when both are present; any tier value
                // other than "0" means Tier1Only.
                if (ar.Length >= 6)
                {
                    f.Attribute = int.Parse(ar[4]);
                    if (string.Compare(ar[5], "0") == 0)
                        f.Tier1Only = false;
                    else
                        f.Tier1Only = true;

                }

                dr.Contents.Add(f);

            }

            dr.Success = true;
            return dr;
        }

        /// <summary>
        /// Collects every page of a cloud folder listing by following the marker. The marker is
        /// treated as the end when it is empty or is the text "null". A failed page returns that
        /// page's result as it stands; an empty page ends the listing. For example, a first page with no entries gives
        /// Success true and an empty list.
        /// </summary>
        DirResult DirEx(Guid UserId, string Container)
        {
            DirResult dr = new DirResult();

            dr.Success = true;
            dr.Contents = new List<FileNode>();

            WcfClientLibStorage clientlib = new WcfClientLibStorage() ;
            // Each DirEx call builds its own client with a ticket for the given user.
            clientlib.UserEndPoint =  LoadBalancer.LocalNamespaceServer;
            clientlib.x_glad_token = AccessTicket.GetIdentityTicket(1, UserId);


            String Marker = null;

            while (true)
            {
                DirResult oResult = clientlib.Storage_Dir(Container, Marker, 0, false);

                if (!oResult.Success)
                {
                    return oResult;
                }

                if (oResult.Contents.Count == 0)
                {
                    break;
                }

                // Pages are appended without removing duplicates; LoadCloudNodes keeps the first
                // entry for each key.
                foreach (FileNode oNode in oResult.Contents)
                {
                    dr.Contents.Add(oNode);
                }


                if (string.IsNullOrEmpty(oResult.Marker))
                {
                    break;
                }

                if (string.Compare(oResult.Marker, "null") == 0)
                {
                    break;
                }

                Marker = oResult.Marker;
            }

            return dr;
        }

        /// <summary>
        /// The check and the increment happen under one lock, so two threads cannot both take the
        /// last of the five slots. Returns false at the cap, and the caller then scans the folder
        /// on its own thread.
        /// </summary>
        bool AsyncScan( SyncFileNode BaseNode, string BaseRelUri)
        {
            lock (pLock) 
            { 
                // Quit adding threads if over max.    
                if (RunningThreadCount >= MaxRunningThreadCount)    
                { 

                    return false; 
                }    
                // Otherwise, add a new async thread.    
                RunningThreadCount++;  

                // The thread is stored on the node so the parent ScanNode can Join it before
                // returning.
                BaseNode.oThread = new Thread(new ThreadStart( () => AsyncScanNode(BaseNode, BaseRelUri)));
                BaseNode.oThread.Start();  
                return true;
            } 
        }

        /// <summary>
        /// Frees the slot only after the whole subtree is scanned, including any threads this scan
        /// itself started and joined.
        /// </summary>
        void AsyncScanNode(SyncFileNode BaseNode, string BaseRelUri)
        {
            ScanNode(BaseNode, BaseRelUri);

            lock (pLock) 
            { 
                RunningThreadCount--; 
            } 
        }

        // Task Management
        static Dictionary<string, ScanTask> mTasks = new Dictionary<string, ScanTask>();

        /// <summary>
        /// Construction starts the scan, so adding a task under an existing key starts a new scan
        /// and replaces the entry while the earlier thread keeps running. Instance "dev1" and
        /// folder "Docs" give the key "dev1-Docs".
        /// </summary>
        public static void AddTask(string InstanceId, string AttachedFolderName, bool MissingOnly)
        {
            ScanTask oTask = new ScanTask(InstanceId, AttachedFolderName, MissingOnly);
            mTasks[InstanceId + "-" + AttachedFolderName] = oTask;
        }

        /// <summary>
        /// Removing drops only the dictionary entry; nothing here stops a scan thread that is still
        /// running.
        /// </summary>
        public static void RemoveTask(string InstanceId, string AttachedFolderName)
        {
            if (mTasks.ContainsKey(InstanceId + "-" + AttachedFolderName))
                mTasks.Remove(InstanceId + "-" + AttachedFolderName);            
        }

        public static ScanTask GetTask(string InstanceId, string AttchedFolderName)
        {
            if (mTasks.ContainsKey(InstanceId + "-" + AttchedFolderName))
                return mTasks[InstanceId + "-" + AttchedFolderName];

            return null;
        }

        /// <summary>
        /// Uses the same monitor as Lock and Unlock, the mTasks dictionary, so it waits while
        /// another thread holds Lock.
        /// </summary>
        public static ScanTask GetTaskWithLock(string InstanceId, string AttchedFolderName)
        {
            ScanTask ot = null;
            Lock();

            if (mTasks.ContainsKey(InstanceId + "-" + AttchedFolderName))
                ot = mTasks[InstanceId + "-" + AttchedFolderName];

            Unlock();

            return ot;
        }

        /// <summary>
        /// Monitor is per thread and reentrant: each Lock must be matched by an Unlock on the same
        /// thread, or Exit throws and other threads stay blocked.
        /// </summary>
        public static void Lock()
        {
            System.Threading.Monitor.Enter(mTasks);
        }

        public static void Unlock()
        {
            System.Threading.Monitor.Exit(mTasks);
        }
    }

    /// <summary>
    /// One entry in the scan tree; folders hold their out-of-sync descendants in ChildNodes.
    /// </summary>
    public class SyncFileNode
    {
        public SyncFileNode()
        {
        }

        /// <summary>
        /// Copies the listed fields but not ChildNodes, oThread or Checked, so the copy has null
        /// ChildNodes and Checked false.
        /// </summary>
        public SyncFileNode(SyncFileNode o)
        {
            Name = o.Name;
            Status = o.Status;
            IsFolder = o.IsFolder;

            CloudSize = o.CloudSize;
            LocalSize = o.LocalSize;

            CloudModifyTime = o.CloudModifyTime;
            LocalModifyTime = o.LocalModifyTime;

            SyncStatusColor = o.SyncStatusColor;
            SyncStatusIcon = o.SyncStatusIcon;
            SyncStatusString = o.SyncStatusString;
        }

        public string Name { get; set; }
        public SyncNodeStatus Status{ get; set; }
        public bool IsFolder { get; set; }

        public long CloudSize { get; set; }
        public long LocalSize { get; set; }

        public DateTime CloudModifyTime { get; set; }
        public DateTime LocalModifyTime { get; set; }

        public List<SyncFileNode> ChildNodes { get; set; }
        /// <summary>
        /// Set only when AsyncScan scans this folder on an extra thread; the parent joins it.
        /// </summary>
        public Thread oThread = null;

        public string SyncStatusIcon { get; set; }
        public string SyncStatusColor { get; set; }
        public string SyncStatusString { get; set; }

          bool _Checked = false;
        public bool Checked
        {
            get
            {
                return _Checked;
            }
            set
            {
                _Checked  = value;
            }
        }
    }

    /**********************************
     * 
     * Policy
     * 
     ******************************************************/
    public class UserPolicyEngine
    {
        /// <summary>
        /// User whose "policies" settings are loaded and whose file tags are read for each path.
        /// </summary>
        Guid m_UserId;
        List<PolicyInterface> m_Policies = new List<PolicyInterface>();

        public UserPolicyEngine(Guid UserId)
        {
            m_UserId = UserId;
        }

        public List<PolicyInterface> Policies
        {
            get
            {
                return m_Policies;
            }
        }


        /// <summary>
        /// Splits each setting value on newlines; the first line is compared, ignoring case, with
        /// the policy ids of the two legal-hold types, and the setting name and all lines go to
        /// that type's Parse. Other values and entries that fail to parse are skipped. Returns
        /// false only when settings are null, and a second call adds the policies again.
        /// </summary>
        public bool Load()
        {
            List<NamedValue> Values = ClusterSettings.GetUserSettings(m_UserId, "policies");
            if (Values == null)
                return false;

            foreach (NamedValue v in Values)
            {
                string[] arValue = v.Value.Split('\n');
                if (string.Compare(arValue[0], LegalHoldFile.m_PolicyId.ToString(),true) == 0)
                {
                    LegalHoldFile lhf = new LegalHoldFile();
                    if (lhf.Parse(v.Name, arValue))
                        m_Policies.Add(lhf);
                }
                else if (string.Compare(arValue[0], LegalHoldTag.m_PolicyId.ToString(),true) == 0)
                {
                    LegalHoldTag lht = new LegalHoldTag();
                    if (lht.Parse(v.Name, arValue))
                        m_Policies.Add(lht);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns an empty list without a tag lookup when no policies are loaded; otherwise reads
        /// the file's tags once and passes the same list to each policy's Applied, keeping those
        /// that accept in load order.
        /// </summary>
        public List<PolicyInterface> GetAppliedPolicies(string FullPath)
        {
            List<PolicyInterface> pirs = new List<PolicyInterface>();

            if ( m_Policies == null)
                return pirs;

           if ( m_Policies.Count == 0)
                return pirs;

           List<GladTagEntry> gts = GladDBFileTags.GetFileTags(m_UserId, FullPath);

           foreach (PolicyInterface p in m_Policies)
           {
               if (p.Applied(FullPath, gts))
                   pirs.Add(p);
           }

           return pirs;
        }
    }    
}
