/*
 * Does the client's local file work on a Unix-style host: folder listing, file streams, copy and
 * move, modes and owners set through native chmod and chown, and finding files that processes hold
 * open under the mount folder. An open-file lookup goes from GetOpenFile(path, marker) to
 * GetOpenFiles, which walks every process, then to GetMyOpenFilesByProcess, which keeps and
 * shortens paths under MacClientShellControl.mMountShareLoc, then to GetOpenFilesByProcess. That
 * method reads /proc fd links where present, and otherwise asks libproc for the descriptor list
 * and gets each descriptor's details through GetOpenFile(pid, fid). One shared instance is exposed
 * through LocalFileSystem.
 */
using PelleNex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using user;

namespace macclientshell
{
    public class LocalFileSys : LocalFileSysInterface
    {
        /// <summary>
        /// Created when the type is first used and handed out by LocalFileSystem; the class has no
        /// instance fields, so sharing one instance carries no per-caller state.
        /// </summary>
        private static LocalFileSys mLocalFileSys = new LocalFileSys();
        /// <summary>
        /// The mode constants are the POSIX permission bits written in hex: 0x100 is octal 400,
        /// 0x80 is 200, 0x40 is 100, and so on down to 0x1 for octal 001.
        /// </summary>
        public const int S_IRUSR = 0x100; //read by owner     
        public const int S_IWUSR = 0x80;  //write by owner   
        public const int S_IXUSR = 0x40;  //execute by owner      
        /// <summary>
        /// 0x100 | 0x80 | 0x40 = 0x1C0, which is octal 700.
        /// </summary>
        public const int S_IRWXU = (((S_IRUSR | S_IWUSR) | S_IXUSR)); //read, write, execute by owner 
        public const int S_IRGRP = 0x20;  //read by group   
        public const int S_IWGRP = 0x10;  //write by group    
        public const int S_IXGRP = 0x8;   //execute by group      
        /// <summary>
        /// 0x20 | 0x10 | 0x8 = 0x38, octal 070.
        /// </summary>
        public const int S_IRWXG = (((S_IRGRP | S_IWGRP) | S_IXGRP)); //read, write and execute by group     
        public const int S_IROTH = 0x4;   //read by other  
        public const int S_IWOTH = 0x2;   //write by other     
        public const int S_IXOTH = 0x1;   //execute by other 
        /// <summary>
        /// 0x4 | 0x2 | 0x1 = 0x7, octal 007; all three groups together give 0x1FF, octal 777.
        /// </summary>
        public const int S_IRWXO = (((S_IROTH | S_IWOTH) | S_IXOTH));//read, write and execute by other   

        /// Return Type: int
        ///pathname: char*
        ///mode: __mode_t-&gt;unsigned int
        [DllImport("libc", SetLastError = true)]
        public static extern int chmod(string pathname, int mode);

        /// Return Type: int
        ///pathname: char*
        ///owner: __uid_t-&gt;__darwin_uid_t->__uint32_t-&gt;unsigned int
        ///group: __gid_t-&gt;__darwin_gid_t->__uint32_t-&gt;unsigned int
        [DllImport("libc", SetLastError = true)]
        public static extern int chown(string pathname, int owner, int group);

        //https://github.com/apple/darwin-libproc/blob/master/include/libproc.h
        [DllImport("libproc", SetLastError = true)]
        public static extern int proc_pidinfo(int pid, int flavor, UInt64 arg, IntPtr buffer, int buffersize);

        /// <summary>
        /// GetOpenFilesByProcess looks up a path only for descriptor list entries whose proc_fdtype
        /// equals this value; every other entry type is skipped.
        /// </summary>
        public const int PROX_FDTYPE_VNODE = 1;

        /// <summary>
        /// GetOpenFile calls this with a buffer sized to vnode_fdinfowithpath, passing that same
        /// size as buffersize.
        /// </summary>
        [DllImport("libproc", SetLastError = true)]
        public static extern int proc_pidfdinfo(int pid, int flavor, int fd, IntPtr buffer, uint buffersize);

        //one entry of the fd list of proc_pidinfo (PROC_PIDLISTFDS)
        [StructLayout(LayoutKind.Sequential)]
        private struct proc_fdinfo
        {
            /// <summary>
            /// Two 4-byte fields, so Marshal.SizeOf gives 8 and the list length is the byte count
            /// divided by 8, e.g. 96 bytes give 12 entries.
            /// </summary>
            public int proc_fd;
            public uint proc_fdtype;
        }

        //target of a symbolic link, for the /proc/<pid>/fd links on Linux
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buf, UIntPtr bufsiz);


        /// <summary>
        /// Must mirror the native layout field for field: only a few fields are public, but the
        /// private ones still fix the offsets, so removing or reordering any of them shifts every
        /// later value that GetOpenFile reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct vinfo_stat
        {
            uint vst_dev;           /* [XSI] ID of device containing file */
            UInt16 vst_mode;      /* [XSI] Mode of file (see below) */
            UInt16 vst_nlink;     /* [XSI] Number of hard links */
            public UInt64 vst_ino;         /* [XSI] File serial number */
            uint vst_uid;           /* [XSI] User ID of the file */
            uint vst_gid;           /* [XSI] Group ID of the file */
	        /// <summary>
	        /// Seconds part of the last access time; GetOpenFile stores it as FileSerialNumber,
	        /// which GetOpenFile(path, marker) compares against its marker.
	        /// </summary>
	        public Int64 vst_atime;         /* [XSI] Time of last access */
	        public Int64 vst_atimensec;     /* nsec of last access */
	        /// <summary>
	        /// Seconds part of the last modification time, stored as FileSerialNumber1.
	        /// </summary>
	        public Int64 vst_mtime;         /* [XSI] Last data modification time */
	        public Int64 vst_mtimensec;     /* last data modification nsec */
	        Int64 vst_ctime;         /* [XSI] Time of last status change */
	        Int64 vst_ctimensec;     /* nsec of last status change */
	        Int64 vst_birthtime;     /*  File creation time(birth)  */
            Int64 vst_birthtimensec; /* nsec of File creation time */
            Int64 vst_size;          /* [XSI] file size, in bytes */
            Int64 vst_blocks;        /* [XSI] blocks allocated for file */
            int vst_blksize;       /* [XSI] optimal blocksize for I/O */
            uint vst_flags;         /* user defined flags for file */
	        uint vst_gen;           /* file generation number */
            uint vst_rdev;          /* [XSI] Device ID */
            Int64 vst_qspare1;       /* RESERVED: DO NOT USE! */
            public Int64 vst_qspare2;        /* RESERVED: DO NOT USE! */
        }

        //https://opensource.apple.com/source/xnu/xnu-2782.30.5/bsd/sys/proc_info.h.auto.html
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct proc_fileinfo
        {
            /// <summary>
            /// None of these fields is read, yet the struct comes first in vnode_fdinfowithpath, so
            /// its size decides where the vnode data and the path begin.
            /// </summary>
            uint fi_openflags;
            uint fi_status;
            Int64 fi_offset;
            int fi_type;
            uint fi_guardflags;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct vnode_info
        {
            /// <summary>
            /// Embedded by value, so the whole stat block lies inline before vi_type and vi_fsid.
            /// </summary>
            public vinfo_stat vi_stat;
            int vi_type;
            int vi_pad;
            public Int64 vi_fsid;
        };


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct vnode_info_path
        {
            public vnode_info vip_vi;
	        /// <summary>
	        /// SizeConst makes the marshaller copy exactly 1024 bytes inline; the path ends at its
	        /// first NUL and the rest is padding, which GetOpenFile splits off.
	        /// </summary>
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] vip_path;
        }

        /// <summary>
        /// Its Marshal.SizeOf is used both for the unmanaged allocation and as the buffer size
        /// passed to proc_pidfdinfo, and the whole block is read back with one PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct vnode_fdinfowithpath
        {
            public proc_fileinfo pfi;
            public vnode_info_path pvip;
        }

        /// <summary>
        /// Builds one flat list: non-hidden subfolders first, then every file with its size, each
        /// keyed by its bare name rather than a full path. Both arrays are fetched before any entry
        /// is added, so a missing or unreadable folder fails at once; any exception leaves Success
        /// unset and puts the message in Reason, with Contents still null if the failure comes
        /// before the list is created.
        /// </summary>
        public DirResult LocalListDir(string DirPath, string filter)
        {
            DirResult ret = new DirResult();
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
                        // Only folders are checked for the Hidden attribute; hidden files still
                        // appear in the file part of the list.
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
        /// With CheckParent the path is taken as a file path and its folder is ensured instead,
        /// e.g. /a/b/c.txt leads to /a/b. CreateDirectory also creates any missing ancestors;
        /// errors are not caught and reach the caller.
        /// </summary>
        public void EnsureLocalDirExists(string LocalPath, bool CheckParent)
        {
            if (CheckParent)
            {
                LocalPath = System.IO.Path.GetDirectoryName(LocalPath);
            }

            if (System.IO.Directory.Exists(LocalPath))
                return;

            System.IO.Directory.CreateDirectory(LocalPath);
        }

        public FileStream GetLocalFileWriteStream(string FilePath)
        {
            // Opens for writing only, positioned at offset 0, and creates the file when it is
            // missing; the caller owns the stream and must dispose it.
            FileStream ret = File.OpenWrite(FilePath);

            return ret;
        }
        //https://docs.microsoft.com/zh-cn/dotnet/api/system.io.fileshare?view=netframework-4.8
        public FileStream GetLocalFileReadWriteStream(string FilePath)
        {
            // OpenOrCreate turns a missing file into a new empty one, and the share flags let
            // other handles read, write or delete the file while this stream is open.
            return new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        }

        public void DeleteFile(string FilePath)
        {
            File.Delete(FilePath);
        }

        public void DeleteFolder(string FilePath)
        {
            // Non-recursive: a folder that still has entries makes Directory.Delete throw, and the
            // exception reaches the caller.
            Directory.Delete(FilePath);
        }

        /// <summary>
        /// Proves access by doing the work: listing subfolders shows read access, and creating then
        /// deleting a randomly named file shows write access. Backslashes become forward slashes
        /// first, so Windows-style input still resolves; any exception along the way yields false.
        /// </summary>
        public bool HasFolderAccess(string FolderPath)
        {
            try
            {
                string P = FolderPath.Replace("\\", "/");

                DirectoryInfo di = new DirectoryInfo(P);
                GTrace.TraceI("[CheckFolderAccess]Got Directory Info: " + P);

                DirectoryInfo[] subDirs = di.GetDirectories();                
                GTrace.TraceI("[CheckFolderAccess]Got SubDirectories: " + P);

                string tempFilePath = System.IO.Path.Combine(P, System.IO.Path.GetRandomFileName());
                GTrace.TraceI("[CheckFolderAccess]Temp file path: " + tempFilePath);

                using (File.Create(tempFilePath))
                {
                    GTrace.TraceI("[CheckFolderAccess]Temp file created: " + tempFilePath);
                }

                // A file that was created but cannot be found afterwards counts as no access.
                if (this.FileExists(tempFilePath))
                {
                    GTrace.TraceI("[CheckFolderAccess]Temp file exists: " + tempFilePath);
                    File.Delete(tempFilePath);
                }
                else
                {
                    return false;
                }                

                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[CheckFolderAccess]ex: " + FolderPath + ", " + ex.ToString());
                return false;
            }        
        }

        public string DesktopFolder
        {
            get { return ""; }
        }

        public string DownloadFolder
        {
            get { return ""; }
        }

        public string PathSeperator
        {
            get
            {
                return "/";
            }
        }

        public bool FileExists(string FilePath)
        {
            return System.IO.File.Exists(FilePath);
        }

        public bool FolderExists(string FilePath)
        {
            return System.IO.Directory.Exists(FilePath);
        }

        public bool RenameFile(string OldFile, string NewFile)
        {
            //https://docs.microsoft.com/zh-cn/dotnet/api/system.io.file.move
            //https://codereview.stackexchange.com/questions/191525/move-files-and-overwrite-if-exists-then-inform-me-if-it-has-been-overwritten
            //Destination file specified by destFileName cannot already exist. To set destFileName to this value, use the Move(String, String, Boolean) method.

            try
            {
                // File.Move without the overwrite flag; any failure is traced and turned into a
                // false return, never rethrown.
                File.Move(OldFile, NewFile);
                return true;
            }
            catch (Exception ex)
            {

                GTrace.TraceE("[move][failed]" + OldFile + "===>" + NewFile + "," + ex.ToString());
            }

            return false;
        }

        public bool MoveFile(string OldFile, string NewFile)
        {
            //https://docs.microsoft.com/zh-cn/dotnet/api/system.io.file.move
            //https://codereview.stackexchange.com/questions/191525/move-files-and-overwrite-if-exists-then-inform-me-if-it-has-been-overwritten
            //Destination file specified by destFileName cannot already exist. To set destFileName to this value, use the Move(String, String, Boolean) method.

            try
            {
                // Same body as RenameFile, so both behave alike on an existing destination or a
                // missing source.
                File.Move(OldFile, NewFile); 
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[move][failed]" + OldFile + "===>" + NewFile + "," + ex.ToString());
            }

            return false;
        }

        public bool CopyFile(string OldFile, string NewFile, bool overwrite)
        {
            try
            {
                // Any failure here, including an existing destination when overwrite is false,
                // falls through to the raw stream copy below.
                File.Copy(OldFile, NewFile, overwrite);
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[move][failed]" + OldFile + "===>" + NewFile + "," + ex.ToString());
            }

            //Fall back to a raw stream copy
            try
            {
                // The source is opened with OpenOrCreate, so a missing source becomes an empty
                // file. File.OpenWrite does not truncate, so the destination is cleared before
                // the copy.
                FileStream Src = GetLocalFileReadWriteStream(OldFile);
                FileStream Dst = GetLocalFileWriteStream(NewFile);

                // The nested usings dispose Dst before Src, each even when the copy throws.
                using (Src)
                {
                    using (Dst)
                    {
                        Dst.SetLength(0);
                        // Copies Src.Length bytes as measured at this point; if the source yields
                        // fewer bytes, CopyStream throws and the catch below traces it.
                        CopyStream(Src, Dst, Src.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[move][failed][raw]" + OldFile + "===>" + NewFile + "," + ex.ToString());
            }


            return false;
        }

        /// <summary>
        /// Moves exactly TotalSize bytes through one 128 KiB buffer, asking each time for at most
        /// the remaining count; e.g. 300 KiB takes reads of 128, 128 and 44 KiB when every read is
        /// full. A Read that returns 0 before TotalSize reaches 0 throws, so a short source is an
        /// error rather than a partial copy; TotalSize 0 copies nothing.
        /// </summary>
        public void CopyStream(Stream Src, Stream Dst, long TotalSize)
        {
            int TransferBufferSize = 128 * 1024;
            byte[] buffer = new byte[TransferBufferSize];

            while (TotalSize != 0)
            {
                long TransferSize = TotalSize;
                if (TransferSize > TransferBufferSize)
                {
                    TransferSize = TransferBufferSize;
                }

                int count = Src.Read(buffer, 0, (int)TransferSize);
                if (count == 0)
                {
                    throw new Exception("Connection lost");
                }

                Dst.Write(buffer, 0, count);

                TotalSize -= count;
            }
        }

        /// <summary>
        /// Creates the shared mount folder only when it is missing, then sets mode 777 and gives it
        /// to the given user and group ids; an existing folder keeps its mode and owner. Errors are
        /// traced, not thrown.
        /// </summary>
        public static void CreateMountLoc(int userID, int groupID) {
                string CLOUDDRIVE_LOCPATH = "/Users/Shared/CloudDrive";
                try {
                    if(!Directory.Exists(CLOUDDRIVE_LOCPATH)) {
                        Directory.CreateDirectory(CLOUDDRIVE_LOCPATH);
                        LocalFileSys.AllowEveryOneFullAccess(CLOUDDRIVE_LOCPATH);
                        LocalFileSys.ChangeOwnerAndGroup(CLOUDDRIVE_LOCPATH, userID, groupID);
                    }
                }
                catch (Exception ex) {
                    GTrace.TraceE("[localfilesys][CreateMountLoc][ex] " + ex.ToString());
                }
            }


            /// <summary>
            /// Finds one open file by scanning every process on the host, so each call costs a full
            /// process walk. A match needs Marker equal to FileSerialNumber, which holds the file's
            /// last access time in Unix seconds, and FilePath equal ignoring case, where FilePath
            /// is already relative to the mount folder, e.g. /docs/a.txt. Returns null when nothing
            /// matches.
            /// </summary>
            public DriveOpenFile GetOpenFile(string FilePath, Int64 Marker)
        {
            List<DriveOpenFile> openFiles = GetOpenFiles();

            if(openFiles == null || openFiles.Count == 0) { return null; }

            foreach(var ofile in openFiles) {
                if(Marker == (long)ofile.FileSerialNumber && string.Compare(FilePath, ofile.FilePath, true) == 0) {
                    return ofile;
                }
            }

            return null;
        }
            
        public List<DriveOpenFile> GetAllOpenFiles()
        {
            return GetOpenFiles();
        }

        /// <summary>
        /// Mode 0x1C0 | 0x20 | 0x8 | 0x4 | 0x1 = 0x1ED, octal 755: the owner gets everything, group
        /// and others read and execute. Unlike its neighbours this has no try block, so an
        /// exception from the call reaches the caller.
        /// </summary>
        public static void AllowEveryOneAccess(string ItemPath)
        {
            chmod(ItemPath, S_IRWXU | S_IRGRP | S_IXGRP | S_IROTH | S_IXOTH);
        }

        public void GrantWriteAccess(string ItemPath)
        {
            try {
                // 0x100 | 0x80 | 0x20 | 0x10 | 0x4 = 0x1B4, octal 664: owner and group read and
                // write, others read, nobody execute.
                chmod(ItemPath, S_IRUSR | S_IWUSR | S_IRGRP | S_IWGRP | S_IROTH);
            }
            catch (Exception ex) {
        GTrace.TraceE("[localfilesys][GrantWriteAccess][ex] " + ex.ToString());
            }
        }

        public void GrantWriteFolderAccess(string ItemPath) {
            try {
                 // 0x1C0 | 0x38 | 0x4 | 0x1 = 0x1FD, octal 775; execute is kept for everyone, so
                 // the folder can still be entered.
                 chmod(ItemPath, S_IRWXU | S_IRWXG | S_IROTH | S_IXOTH);
            }
            catch (Exception ex) {
        GTrace.TraceE("[localfilesys][GrantWriteFolderAccess][ex] " + ex.ToString());
            }
        }

        public static void AllowEveryOneFullAccess(string ItemPath)
        {
            try
            {
                // 0x1C0 | 0x38 | 0x7 = 0x1FF, octal 777.
                chmod(ItemPath, S_IRWXU | S_IRWXG | S_IRWXO);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[localfilesys][AllowAllAccess][ex] " + ex.ToString());
            }
        }

        private static void ChangeOwnerAndGroup(string itemPath, int userID, int groupID) {
            try {
               // Sets owner and group by numeric id; the native result code is not examined, so
               // only a thrown exception is traced.
               chown(itemPath, userID, groupID);
            }
            catch (Exception ex) {
                GTrace.TraceE("[localfilesys][ChangeOwnerGroup][ex] " + ex.ToString());
            }
        }

        public static LocalFileSysInterface LocalFileSystem { get { return mLocalFileSys;  } }

        public static List<DriveOpenFile> GetOpenFiles()
        {
            // Gathers the open files under the mount folder from every process in turn and appends
            // each process's hits; a process that yields null or nothing adds none, so the result
            // is never null.
            GTrace.TraceI("[GetOpenFiles]");

            System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcesses();

            List<DriveOpenFile> ret = new List<DriveOpenFile>();

            foreach(var p in procs) {
                // StartInfo is only traced here; reading it can throw for processes this one did
                // not start, so the exception is swallowed and the process is still scanned.
                try {
                    if(p.StartInfo != null) {
                        GTrace.TraceI("[openfile][proc]" + p.ProcessName + "," + p.StartInfo.FileName + "," + p.StartInfo.Arguments);
                    }
                    else {
                        GTrace.TraceW("[openfile][proc]" + p.ProcessName + ", no start up info");
                    }

                }
                catch (Exception) {
                }
                
                List<DriveOpenFile> results = GetMyOpenFilesByProcess(p.Id, p.ProcessName);

                if(results != null && results.Count > 0) {
                    ret.AddRange(results);
                }
            }
            return ret;
        }

        public static List<DriveOpenFile> GetMyOpenFilesByProcess(int pid, string pname) {
            // Without a mount folder nothing can match, so null comes back before the process is
            // inspected.
            if(string.IsNullOrEmpty(MacClientShellControl.mMountShareLoc)) {
                return null;
            }

            List<DriveOpenFile> ret = GetOpenFilesByProcess(pid);

            // Null and empty results pass through unchanged.
            if(ret == null || ret.Count == 0) {
                return ret;
            }

            List<DriveOpenFile> filtered = new List<DriveOpenFile>();
            foreach(var r in ret) {
                // Keeps paths under the mount folder and cuts off that prefix: with mount /m, the
                // path /m/a.txt becomes /a.txt and gets the process name, while /m itself becomes
                // empty and is dropped. The record is changed in place, and the comparison is
                // case-sensitive.
                if(r.FilePath.StartsWith(MacClientShellControl.mMountShareLoc)) {
                    r.FilePath = r.FilePath.Substring(MacClientShellControl.mMountShareLoc.Length);
                    r.ProcessName = pname;

                    if(!string.IsNullOrEmpty(r.FilePath)) {
                        filtered.Add(r);
                    }
                }
            }

            return filtered;
        }

        /// <summary>
        /// Returns one process's open files as records with the pid, descriptor number, path, and
        /// access and write times in Unix seconds. Null means the libproc descriptor list could not
        /// be read; the /proc branch always returns a list, possibly empty.
        /// </summary>
        public static List<DriveOpenFile> GetOpenFilesByProcess(int pid)
        {
            // Linux has no libproc: the open files of a process are the links in /proc/<pid>/fd.
            string fdDir = "/proc/" + pid.ToString() + "/fd";
            if (Directory.Exists(fdDir))
            {
                List<DriveOpenFile> files = new List<DriveOpenFile>();
                try
                {
                    foreach (string fd in Directory.GetFileSystemEntries(fdDir))
                    {
                        // readlink returns the byte count and writes no terminating NUL, or -1 on
                        // error, so only a positive length is decoded; a target longer than 4096
                        // bytes comes back cut short.
                        byte[] buf = new byte[4096];
                        long len = (long)readlink(fd, buf, (UIntPtr)buf.Length);
                        string target = len > 0 ? Encoding.UTF8.GetString(buf, 0, (int)len) : null;
                        // sockets, pipes and the like are no paths
                        if (target == null || !target.StartsWith("/") || !File.Exists(target))
                        {
                            continue;
                        }
                        DriveOpenFile fi = new DriveOpenFile();
                        // Each entry in the fd folder is named by its descriptor number, e.g.
                        // /proc/123/fd/7 gives FileId 7.
                        fi.FileId = int.Parse(Path.GetFileName(fd));
                        fi.ProcessId = pid;
                        fi.FilePath = target;
                        // Times are in Unix seconds so they match the vst_atime and vst_mtime
                        // values that the libproc branch stores; GetOpenFile(path, marker)
                        // compares its marker against FileSerialNumber.
                        fi.FileSerialNumber = (ulong)new DateTimeOffset(File.GetLastAccessTimeUtc(target)).ToUnixTimeSeconds();
                        fi.FileSerialNumber1 = (ulong)new DateTimeOffset(File.GetLastWriteTimeUtc(target)).ToUnixTimeSeconds();
                        files.Add(fi);
                    }
                }
                catch (Exception)
                {
                    // the process ended or its fds are not ours to read
                }
                // Files gathered before an exception are still returned.
                return files;
            }
            // Size query first: with a null buffer the call reports how many bytes the descriptor
            // list needs; zero or less returns null.
            int buffersize = proc_pidinfo(pid, 1, 0, IntPtr.Zero, 0);
            if (0 >= buffersize) { return null; }

            System.IntPtr pfdInfoBuffer = Marshal.AllocHGlobal(buffersize);
            proc_fdinfo oneElem = new proc_fdinfo();

            // The second call fills the buffer and returns the bytes written, and the entry count
            // is derived from that value.
            buffersize = proc_pidinfo(pid, 1, 0, pfdInfoBuffer, buffersize);

            if (buffersize > 0)
            {
                int listLen = buffersize / Marshal.SizeOf(oneElem);

                List<DriveOpenFile> openFiles = new List<DriveOpenFile>();

                // The buffer address is walked as a 64-bit integer, advancing by the 8-byte entry
                // size for each element.
                Int64 pfdInfo = pfdInfoBuffer.ToInt64();
                for(int i = 0; i < listLen; i++)
                {
                    IntPtr elemPtr = new IntPtr(pfdInfo);
                    pfdInfo += Marshal.SizeOf(typeof(proc_fdinfo));

                    oneElem = (proc_fdinfo)Marshal.PtrToStructure(elemPtr, typeof(proc_fdinfo));
                    if (oneElem.proc_fdtype == PROX_FDTYPE_VNODE)
                    {
                        var ret = GetOpenFile(pid, oneElem.proc_fd);
                        openFiles.Add(ret);
                    }
                }

                // The unmanaged buffer is freed on both return paths.
                Marshal.FreeHGlobal(pfdInfoBuffer);

                return openFiles;
            }

            Marshal.FreeHGlobal(pfdInfoBuffer);

            return null;
        }

        /// <summary>
        /// Reads one descriptor's vnode details and path into unmanaged memory, copies them into
        /// the managed struct and frees the memory before returning. The path is the text before
        /// the first NUL in the 1024-byte field, e.g. /a/b.txt followed by padding gives /a/b.txt;
        /// FileSerialNumber and FileSerialNumber1 take the access and modification seconds.
        /// </summary>
        public static DriveOpenFile GetOpenFile(int pid, int fid)
        {
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(vnode_fdinfowithpath)));
            int st = proc_pidfdinfo(pid, fid, 2, pointer, (uint)Marshal.SizeOf(typeof(vnode_fdinfowithpath)));

            vnode_fdinfowithpath vninfo = (vnode_fdinfowithpath)Marshal.PtrToStructure(pointer, typeof(vnode_fdinfowithpath));
            string[] vpath = System.Text.Encoding.UTF8.GetString(vninfo.pvip.vip_path).Trim().Split('\0');

            DriveOpenFile fi = new DriveOpenFile();
            fi.FileId = fid;
            fi.ProcessId = pid;
            fi.FilePath = vpath[0];
            fi.FileSerialNumber = (ulong)vninfo.pvip.vip_vi.vi_stat.vst_atime;
            fi.FileSerialNumber1 = (ulong)vninfo.pvip.vip_vi.vi_stat.vst_mtime;

            Marshal.FreeHGlobal(pointer);

            return fi;
        }
    }
}
