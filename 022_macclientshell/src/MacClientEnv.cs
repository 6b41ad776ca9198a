/*
 * Supplies the mac-specific environment that the shared client code calls through OSEnvInterface:
 * a fixed OS identity, the bundle version, the profile folder, local-seed encryption, directory
 * listing from the home root, content hashing and a per-user backup manager. Database getters
 * forward to DBManager, work items go to ClientCtrl, and local file work goes to the shared
 * LocalFileSys instance. Several members return fixed values (null, false or 0) or do nothing.
 * Program installs an instance with ClientOSEnv.SetOSEnvImpl before the client starts.
 */
using PelleNex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;
using user;

namespace macclientshell
{
    public class MacClientEnv : OSEnvInterface
    {
        public EnvOSType ClientEnvType
        {
            get
            {
                return EnvOSType.mac;
            }
        }

        public bool DotNetOnlyClient
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Looks for Info.plist two folders above the running assembly, e.g.
        /// /x/Contents/Lib/app.dll leads to /x/Contents/Info.plist, and takes the string element
        /// that directly follows the CFBundleVersion key. When the file is missing or unreadable,
        /// or has no such pair, the assembly version is used instead.
        /// </summary>
        public string ClientVersion
        {
            get
            {
                string ret = "";
                try
                {
                    string exePath = Assembly.GetExecutingAssembly().Location;
                    string rootPath = System.IO.Directory.GetParent(System.IO.Directory.GetParent(exePath.ToString()).FullName).FullName;
                    string plistFilePath= Path.Combine(rootPath, "Info.plist");
                    if (System.IO.File.Exists(plistFilePath))
                    {
                        XmlDocument xd = new XmlDocument();
                        // With no resolver, external entities and DTD references in the plist are
                        // not fetched while loading.
                        xd.XmlResolver = null;
                        xd.Load(plistFilePath);
                        XmlNodeList nodeList = xd.SelectNodes("plist/dict/*");
                        // The bound i + 1 < Count keeps nodeList[i + 1] in range when a key is the
                        // last child.
                        for (int i = 0; i + 1 < nodeList.Count; i++)
                        {
                            if(nodeList[i].Name == "key" && nodeList[i].InnerText == "CFBundleVersion" && nodeList[i+1].Name == "string")
                            {
                                ret = nodeList[i + 1].InnerText;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("[MacClientEnv][ClientVersion]ex:" + e.ToString());
                }

                if (ret.Trim() == "")
                    ret = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return ret;
            }
        }

        /// <summary>
        /// Runs on every read: ensures the profile folder under /usr/local exists and tries to mark
        /// it hidden. Either failure is logged rather than thrown, and the path is returned even
        /// when the folder could not be made.
        /// </summary>
        public string ProfilePathRoot
        {
            get
            {
                string profileDir = "/usr/local" + @"/tallanor";
                Console.WriteLine("[ProfilePath]" + profileDir);

                try
                {
                    if (!Directory.Exists(profileDir))
                    {
                        Directory.CreateDirectory(profileDir);

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[ProfilePath][ex]" + profileDir + "," + ex.ToString());
                }

                //try set to hide
                try
                {
                    DirectoryInfo DirInfo = new DirectoryInfo(profileDir);
                    DirInfo.Attributes |= FileAttributes.Hidden;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[ProfilePath]failed hide folder:" + profileDir + "," + ex.ToString());
                }

                return profileDir;
            }
        }

        public LocalFileSysInterface LocalFileSystem { get { return LocalFileSys.LocalFileSystem; } }

        public string BtnColor { get { return null; } }

        public string IconColor { get { return null;  } }

        /// <summary>
        /// Copies the input before encrypting with the local seed, so the array handed to Encrypt
        /// is not the caller's; any failure, including a null input, is traced and yields null.
        /// </summary>
        public byte[] Protect(byte[] data)
        {
            try
            {
                byte[] SeedPad = PelleNex.CommonUtilsShared.GetLocalSeed();

                byte[] tmp = new byte[data.Length];
                data.CopyTo(tmp, 0);
                tmp = PelleNex.CommonUtilsShared.Encrypt(tmp, 0, SeedPad);
                return tmp;
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine("[cshell][SecureDB][Protect]Ex:" + ex.Message); }

            return null;
        }

        /// <summary>
        /// Mirror of Protect: decrypts a copy with the same local seed and returns null on any
        /// failure.
        /// </summary>
        public byte[] Unprotect(byte[] data)
        {
            try
            {
                byte[] SeedPad = PelleNex.CommonUtilsShared.GetLocalSeed();

                byte[] tmp = new byte[data.Length];
                data.CopyTo(tmp, 0);
                tmp = PelleNex.CommonUtilsShared.Decrypt(tmp, 0, SeedPad);
                return tmp;
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine("[cshell][SecureDB][Unprotect]Ex:" + ex.Message); }

            return null;
        }

        public CSDatabaseInterface GetNamedValueDB()
        {
            return DBManager.GetNamedValueDB();
        }

        public CSDatabaseInterface GetFileLockDB()
        {
            return DBManager.GetFileLockDB();
        }
        public CSDatabaseInterface GetFileSysDB(int PartNo)
        {
            return DBManager.GetFileSysDB(PartNo);
        }

        public CSDatabaseInterface GetSchedulerDB()
        {
            return DBManager.GetSchedulerDB();
        }

        public CSDatabaseInterface GetSubTaskDB(string TaskId)
        {
            return DBManager.GetSubTaskDB(TaskId);
        }

        public CSDatabaseInterface GetBackupSyncSubTaskDB(string TaskId)
        {
            return DBManager.GetBackupSyncSubTaskDB(TaskId);
        }

        public CSDatabaseInterface GetTaskProcessAuditDB(string TaskId)
        {
            return DBManager.GetTaskProcessAuditDB(TaskId);
        }

        public CSDatabaseInterface GetRecentFilesDB()
        {
            return DBManager.GetRecentFilesDB();
        }

        public CSDatabaseInterface GetSettingsDB()
        {
            return DBManager.GetSettingsDB();
        }

        public CSDatabaseInterface GetAuditTraceDB()
        {
            return DBManager.GetAuditTraceDB();
        }

        public CSDatabaseInterface GetUserSettingsDB()
        {
            return DBManager.GetUserSettingsDB();
        }

        public void AddSTAWorkItem(AsyncWorkItem WItem)
        {
            ClientCtrl.AddSTAWorkItem(WItem);
        }

        public GSettingRecord GetSettingRecordFromReg(string SettingName)
        {
            return null;
        }

        /// <summary>
        /// Shared by every instance of this class; mBackupMgrLock guards its one-time creation.
        /// </summary>
        private static DraviFen.BackupMgrBase mBackupMgr = null;
        private static object mBackupMgrLock = new object();

        /// <summary>
        /// Made after login, on first use: the backup sets are per user, and BaseInitalize loads and
        /// starts them.
        /// </summary>
        public BackupMgrInterface BackupManager
        {
            get
            {
                // The lock ensures concurrent first reads build and initialise only one manager;
                // every later read returns that same instance.
                lock (mBackupMgrLock)
                {
                    if (mBackupMgr == null)
                    {
                        mBackupMgr = new DraviFen.BackupMgrBase();
                        mBackupMgr.BaseInitalize();
                    }
                    return mBackupMgr;
                }
            }
        }

        public void OnScheduleTaskChanged()
        {
            TraceCounter.OnScheduleTaskChanged();            
        }

        public bool GetRunningTaskInfo(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed, ref int Verify)
        {
            //Not implemented
            return false;
        }

        public bool GetSTaskInfoEx1(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed, ref int Verify, ref long TotalSize, ref long Processing, ref int Speed)
        {
            return false;
        }

        /// <summary>
        /// Semicolon-separated fields: the label, the host name, the OS version with Unix shown as
        /// MacOS, then 64bit joined directly to the assembly version, then the instance id, e.g.
        /// Mac Client;&lt;host&gt;;MacOS &lt;os ver&gt;;64bit&lt;asm ver&gt;;&lt;id&gt;.
        /// </summary>
        public string GetAgentString()
        {
            return "Mac Client;" + System.Net.Dns.GetHostName().Trim() + ";" + Environment.OSVersion.VersionString.Replace("Unix", "MacOS") + ";64bit" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ";" + ClientCtrl.InstanceId;
        }

        public string GetColor(byte a)
        {
            return null;
        }

        public void SetCounter(uint Index, uint Value)
        {
        }

        public uint GetCounter(uint Index)
        {
            return 0;
        }


        public uint GetTraceLevel()
        {
            return 0;
        }

        /// <summary>
        /// Hashes exactly TotalSize bytes of the stream in 128 KiB chunks and returns the digest as
        /// uppercase hex with no dashes. A stream that ends early, or any other failure, gives null
        /// rather than a hash of a prefix; TotalSize 0 hashes empty input.
        /// </summary>
        public string GetStreamHash(Stream fs, long TotalSize)
        {
            int TransferBufferSize = 128 * 1024;
            byte[] buffer = new byte[TransferBufferSize];

            try
            {
                using (GITHash hash = new GITHash())
                {                    
                    while (TotalSize != 0)
                    {
                        long TransferSize = TotalSize;
                        if (TransferSize > TransferBufferSize)
                        {
                            TransferSize = TransferBufferSize;
                        }

                        int count = fs.Read(buffer, 0, (int)TransferSize);
                        if (count == 0)
                        {
                            throw new Exception("Connection lost");
                        }

                        hash.TransformBlock(buffer, 0, count, null, 0);

                        TotalSize -= count;
                    }

                    // TransformFinalBlock needs a buffer but takes zero bytes from it, since all
                    // input has already gone through TransformBlock.
                    byte[] empty = new byte[1];
                    hash.TransformFinalBlock(empty, 0, 0);

                    return BitConverter.ToString(hash.Hash).Replace("-", "");
                }
            }
            catch (Exception)
            {                
            }

            return null;
        }

        /// <summary>
        /// A null or empty path lists the home root instead. Otherwise this works like
        /// LocalFileSys.LocalListDir, but files also carry LastModified in the current culture's
        /// general date-time pattern.
        /// </summary>
        public DirResult LocalListDir(string DirPath, string filter)
        {
            DirResult ret = new DirResult();

            if (string.IsNullOrEmpty(DirPath))
            {
                return LocalListDirRoot(filter);
            }

            try
            {
                DirectoryInfo dinfo = new DirectoryInfo(DirPath);
                DirectoryInfo[] dis = dinfo.GetDirectories();
                FileInfo[] fis = dinfo.GetFiles();

                GTrace.TraceI("[LocalListDir]" + DirPath);
                ret.Contents = new List<FileNode>();

                if (dis != null)
                {
                    GTrace.TraceI("[LocalListDir]" + DirPath + "," + dis.Length.ToString());
                    //Do not list hidden folders
                    foreach (var di in dis)
                    {
                        if (di.Attributes.HasFlag(FileAttributes.Hidden))
                            continue;

                        FileNode fn = new FileNode();
                        fn.DisplayName = di.Name;
                        fn.Key = di.Name;
                        fn.IsFolder = true;

                        GTrace.TraceI("[LocalListDir]" + DirPath + "," + di.Name);
                        ret.Contents.Add(fn);
                    }
                }

                if (fis != null)
                {
                    foreach (var fi in fis)
                    {
                        FileNode fn = new FileNode();
                        fn.DisplayName = fi.Name;
                        fn.Key = fi.Name;
                        fn.IsFolder = false;
                        fn.Size = fi.Length;
                        fn.LastModified = fi.LastWriteTime.ToString("G");

                        GTrace.TraceI("[LocalListDir][file]" + fi.Name + "," + fi.Length.ToString());

                        ret.Contents.Add(fn);
                    }
                }

                ret.Success = true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[LocalListDir]ex:" + ex.ToString());
                ret.Reason = ex.Message;
            }

            return ret;
        }

        /// <summary>
        /// Lists only the non-hidden folders of the home root, keyed by full path (root, a slash,
        /// then the name) rather than the bare-name keys of LocalListDir, so a key works as a
        /// DirPath on its own. Fails with a reason when no home root is set.
        /// </summary>
        public DirResult LocalListDirRoot(string filter)
        {
            DirResult ret = new DirResult();
            string Dir = MacClientShellControl.HomeRootPath;

            if (string.IsNullOrEmpty(Dir))
            {
                ret.Reason = "Home folder not set";
                return ret;
            }

            try
            {
                DirectoryInfo dinfo = new DirectoryInfo(Dir);
                DirectoryInfo[] dis = dinfo.GetDirectories();

                GTrace.TraceI("[LocalListDir]" + Dir);
                ret.Contents = new List<FileNode>();

                if (dis != null)
                {
                    GTrace.TraceI("[LocalListDir]" + Dir + "," + dis.Length.ToString());
                    //Do not list hidden folders
                    foreach (var di in dis)
                    {
                        if (di.Attributes.HasFlag(FileAttributes.Hidden))
                            continue;

                        FileNode fn = new FileNode();
                        fn.DisplayName = di.Name;
                        fn.Key = Dir + "/" + di.Name;
                        fn.IsFolder = true;

                        GTrace.TraceI("[LocalListDir]" + Dir + "," + di.Name);
                        ret.Contents.Add(fn);
                    }
                }

                ret.Success = true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[LocalListDir]ex:" + ex.ToString());
                ret.Reason = ex.Message;
            }

            return ret;
        }

        public bool OnLoginDone(LoginResult lr)
        {
            return MacClientShellControl.OnLoginDone(lr);
        }

        public void HandleCloudProxyCmd(string CmdId, string Cmd, string Para)
        {
        }

        /// <summary>
        /// Derives a moment shortly before now from the handle id by shifting now by handleid % 100
        /// - 100 seconds, e.g. 1234 gives 34 - 100 = -66, so non-negative ids land 1 to 100 seconds
        /// back. MarkTime is that moment as a Windows file time and MarkTimeUnix as Unix seconds.
        /// </summary>
        public void GetTimeMarkerFromHandleId(Int64 handleid, out Int64 MarkTime, out Int64 MarkTimeUnix)
        {
            DateTimeOffset dtoffset = DateTimeOffset.Now.AddSeconds(handleid % 100 - 100);
            MarkTime = dtoffset.DateTime.ToFileTime();
            MarkTimeUnix = dtoffset.ToUnixTimeSeconds();
        }
    }
}
