using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace user
{
    /// <summary>
    /// File operations of the file-server store, over System.IO. Callers join paths with '\', so
    /// on Linux '\' is read as the directory separator. What Windows keeps in alternate data streams
    /// (the memo of the last change, the hidden mark) is kept in side files "name:memo" and
    /// "name:hidden", which move, copy and delete with their file and never show in a listing.
    /// Versions go to the folder's __vers__ folder as "name@@ticks".
    /// </summary>
    public class FileSys
    {
        public const int ERROR_ACCESS_DENIED = 5;

        [Flags]
        public enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
        }

        [Flags]
        public enum EFileShare : uint
        {
            None = 0,
            Read = 1,
            Write = 2,
            ReadWrite = 3,
            Delete = 4,
        }

        public enum ECreationDisposition : uint
        {
            CreateNew = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5,
        }

        [Flags]
        public enum EFileAttributes : uint
        {
            Normal = 0x80,
        }

        const string MemoStream = ":memo";
        const string HiddenStream = ":hidden";
        static readonly string[] SideStreams = { MemoStream, HiddenStream };

        static string Native(string path)
        {
            if (path.StartsWith(@"\\?\"))
                path = path.Substring(4);
            if (Path.DirectorySeparatorChar != '\\')
                path = path.Replace('\\', Path.DirectorySeparatorChar);
            return path;
        }

        public static string GetLongFileName(string path)
        {
            return Native(path);
        }

        public static bool FileExists(string path)
        {
            path = Native(path);
            return File.Exists(path) || Directory.Exists(path);
        }

        public static bool CreateDirectory(string path)
        {
            path = Native(path);
            string parent = Path.GetDirectoryName(path);
            if (FileExists(path) || (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)))
                return false;
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]CreateDirectory:" + path + "," + e.Message);
                return false;
            }
        }

        public static void EnsureDirExist(string path)
        {
            Directory.CreateDirectory(Native(path));
        }

        public static void HideFileFolder(string path)
        {
            path = Native(path);
            if (!File.Exists(path + HiddenStream))
                File.WriteAllText(path + HiddenStream, "");
        }

        /// <summary>
        /// Deletes a file and its side files; a read-only file is made writable first.
        /// </summary>
        public static bool DelFile(string path)
        {
            try
            {
                string p = Native(path);
                if (File.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(p, FileAttributes.Normal);
            }
            catch (Exception)
            {
            }
            return RawDelFile(path);
        }

        public static bool RawDelFile(string path)
        {
            path = Native(path);
            try
            {
                if (!File.Exists(path))
                    return false;
                File.Delete(path);
                DeleteSideStreams(path);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]DelFile:" + path + "," + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes an empty folder.
        /// </summary>
        public static bool RmDir(string path)
        {
            path = Native(path);
            try
            {
                Directory.Delete(path, false);
                DeleteSideStreams(path);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]RmDir:" + path + "," + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies a file over any file of the new name, with its side files.
        /// </summary>
        public static bool CopyFile(string src, string dst)
        {
            src = Native(src);
            dst = Native(dst);
            try
            {
                File.Copy(src, dst, true);
                DeleteSideStreams(dst);
                foreach (string s in SideStreams)
                {
                    if (File.Exists(src + s))
                        File.Copy(src + s, dst + s, true);
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]CopyFile:" + src + "," + dst + "," + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Moves a file or folder; fails when the new name exists.
        /// </summary>
        public static bool MoveFile(string src, string dst)
        {
            src = Native(src);
            dst = Native(dst);
            if (!FileExists(src) || FileExists(dst))
                return false;
            return Move(src, dst, false);
        }

        /// <summary>
        /// Moves a file over an existing file of the new name; a folder moves only to a free name.
        /// </summary>
        public static bool MoveOrReplaceFile(string src, string dst)
        {
            src = Native(src);
            dst = Native(dst);
            if (!FileExists(src) || Directory.Exists(dst))
                return false;
            return Move(src, dst, false);
        }

        /// <summary>
        /// As MoveOrReplaceFile, and copies when source and target are on different volumes.
        /// </summary>
        public static bool MoveOrReplaceFileEx(string src, string dst)
        {
            src = Native(src);
            dst = Native(dst);
            if (!FileExists(src) || Directory.Exists(dst))
                return false;
            return Move(src, dst, true);
        }

        /// <summary>
        /// Renames through a middle name, so a rename that only changes case works. err is 2 when
        /// the source is missing and 183 when another item has the new name.
        /// </summary>
        public static bool MoveFileWithMiddleFile(string src, string dst, ref int err)
        {
            src = Native(src);
            dst = Native(dst);
            if (!FileExists(src))
            {
                err = 2;
                return false;
            }
            if (FileExists(dst))
            {
                // Only the source itself may answer to the new name (a case-only rename on a file
                // system that ignores case).
                string[] found = Directory.GetFileSystemEntries(Path.GetDirectoryName(dst), Path.GetFileName(dst));
                if (found.Length != 1 || found[0] != src)
                {
                    err = 183;
                    return false;
                }
            }
            string middle = src + "_$mid" + DateTime.Now.Ticks;
            if (!Move(src, middle, false))
            {
                err = ERROR_ACCESS_DENIED;
                return false;
            }
            if (!Move(middle, dst, false))
            {
                Move(middle, src, false);
                err = ERROR_ACCESS_DENIED;
                return false;
            }
            return true;
        }

        static bool Move(string src, string dst, bool copyAllowed)
        {
            try
            {
                if (Directory.Exists(src))
                    Directory.Move(src, dst);
                else
                {
                    if (File.Exists(dst))
                    {
                        File.Delete(dst);
                        DeleteSideStreams(dst);
                    }
                    try
                    {
                        File.Move(src, dst);
                    }
                    catch (IOException)
                    {
                        if (!copyAllowed || File.Exists(dst))
                            throw;
                        File.Copy(src, dst);
                        File.Delete(src);
                    }
                }
                foreach (string s in SideStreams)
                {
                    if (File.Exists(src + s))
                    {
                        File.Copy(src + s, dst + s, true);
                        File.Delete(src + s);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]Move:" + src + "," + dst + "," + e.Message);
                return false;
            }
        }

        static void DeleteSideStreams(string path)
        {
            foreach (string s in SideStreams)
            {
                if (File.Exists(path + s))
                    File.Delete(path + s);
            }
        }

        public static DirResult ListDir(string path)
        {
            return ListDir(path, null);
        }

        public static DirResult ListDir(string path, string filter)
        {
            return PagedListDir(path, filter, null, int.MaxValue);
        }

        /// <summary>
        /// Lists everything in the folder, hidden folders included.
        /// </summary>
        public static DirResult ListDirEx(string path)
        {
            return List(path, null, null, int.MaxValue, true);
        }

        /// <summary>
        /// Lists the folder in name order, without hidden items. A filter with '*' or '?' is a
        /// wildcard; otherwise it selects the item of that name and its versions ("name@@...").
        /// At most maxKeys items after marker come back (all of them when maxKeys is 0); IsTruncated
        /// and Marker tell where to go on.
        /// </summary>
        public static DirResult PagedListDir(string path, string filter, string marker, int maxKeys)
        {
            return List(path, filter, marker, maxKeys, false);
        }

        static DirResult List(string path, string filter, string marker, int maxKeys, bool withHidden)
        {
            DirResult ret = new DirResult();
            ret.Path = path;
            ret.Contents = new List<FileNode>();
            string dir = Native(path);
            try
            {
                if (!Directory.Exists(dir))
                {
                    ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return ret;
                }
                List<FileSystemInfo> items = new List<FileSystemInfo>(new DirectoryInfo(dir).GetFileSystemInfos());
                items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                foreach (FileSystemInfo fi in items)
                {
                    if (fi.Name.IndexOf(':') != -1)
                        continue;
                    if (!withHidden && File.Exists(fi.FullName + HiddenStream))
                        continue;
                    if (!MatchFilter(fi.Name, filter))
                        continue;
                    if (!string.IsNullOrEmpty(marker) && string.Compare(fi.Name, marker, StringComparison.OrdinalIgnoreCase) <= 0)
                        continue;
                    if (maxKeys > 0 && ret.Contents.Count >= maxKeys)
                    {
                        ret.IsTruncated = true;
                        ret.Marker = ret.Contents[ret.Contents.Count - 1].Key;
                        break;
                    }
                    FileNode fn = new FileNode();
                    fn.Key = fi.Name;
                    fn.IsFolder = fi is DirectoryInfo;
                    fn.Size = fn.IsFolder ? 0 : ((FileInfo)fi).Length;
                    fn.LastModified = fi.LastWriteTimeUtc.ToString("R");
                    fn.LastUpload = fi.CreationTimeUtc.ToString("R");
                    fn.ETag = fi.LastWriteTimeUtc.Ticks.ToString("x") + "-" + fn.Size.ToString("x");
                    ret.Contents.Add(fn);
                }
                ret.Success = true;
            }
            catch (UnauthorizedAccessException)
            {
                ret.Reason = FAILED_REASON.ACCESS_DENIED.ToString();
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }

        static bool MatchFilter(string name, string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return true;
            if (filter.IndexOfAny(new char[] { '*', '?' }) == -1)
                return string.Compare(name, filter, true) == 0 || name.StartsWith(filter + "@@", StringComparison.OrdinalIgnoreCase);
            string pattern = "^" + System.Text.RegularExpressions.Regex.Escape(filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(name, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public static BasicFileInfo GetFileInfo(string path)
        {
            BasicFileInfo ret = new BasicFileInfo();
            string p = Native(path);
            FileSystemInfo fi = Directory.Exists(p) ? (FileSystemInfo)new DirectoryInfo(p) : new FileInfo(p);
            ret.FullPath = path;
            ret.FileName = fi.Name;
            if (!fi.Exists)
            {
                ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                return ret;
            }
            ret.Success = true;
            ret.FileExist = true;
            ret.IsFolder = fi is DirectoryInfo;
            ret.Size = ret.IsFolder ? 0 : ((FileInfo)fi).Length;
            ret.LastModified = fi.LastWriteTimeUtc.ToString("R");
            ret.LastUpload = fi.CreationTimeUtc.ToString("R");
            ret.ETag = fi.LastWriteTimeUtc.Ticks.ToString("x") + "-" + ret.Size.ToString("x");
            return ret;
        }

        public static Result SetLastMpdified(string path, DateTime d)
        {
            Result ret = new Result();
            try
            {
                File.SetLastWriteTime(Native(path), d);
                ret.Success = true;
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }

        public static Result SetFolderLastMpdified(string path, DateTime d)
        {
            Result ret = new Result();
            try
            {
                Directory.SetLastWriteTime(Native(path), d);
                ret.Success = true;
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Marks the file as uploaded now (its creation time, where the file system keeps one).
        /// </summary>
        public static void ResetCreateTime(string path)
        {
            try
            {
                File.SetCreationTime(Native(path), DateTime.Now);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]ResetCreateTime:" + path + "," + e.Message);
            }
        }

        /// <summary>
        /// The memo of the last change ("time\nuser id[\n[tag]time;user id]"); null when there is none.
        /// </summary>
        public static string ReadFileMemo(string path)
        {
            string p = Native(path) + MemoStream;
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }

        public static bool WriteFileMemo(string path, string memo)
        {
            string p = Native(path);
            if (!FileExists(p))
                return false;
            try
            {
                File.WriteAllText(p + MemoStream, memo);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]WriteFileMemo:" + path + "," + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the file for reading, letting others read, write and delete it; null on failure.
        /// </summary>
        public static FileStream OpenReadStream(string path)
        {
            try
            {
                return new FileStream(Native(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]OpenReadStream:" + path + "," + e.Message);
                return null;
            }
        }

        public static bool CanDownload(string path)
        {
            using (FileStream fs = OpenReadStream(path))
            {
                return fs != null;
            }
        }

        /// <summary>
        /// Opens a file the way Win32 CreateFile does; the handle is invalid when it cannot be opened.
        /// </summary>
        public static SafeFileHandle CreateFile(string lpFileName, EFileAccess dwDesiredAccess, EFileShare dwShareMode, IntPtr lpSecurityAttributes,
            ECreationDisposition dwCreationDisposition, EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            FileAccess access = 0;
            if ((dwDesiredAccess & EFileAccess.GenericRead) != 0)
                access |= FileAccess.Read;
            if ((dwDesiredAccess & EFileAccess.GenericWrite) != 0)
                access |= FileAccess.Write;
            try
            {
                FileStream fs = new FileStream(Native(lpFileName), (FileMode)dwCreationDisposition, access, (FileShare)dwShareMode);
                // The handle is handed over: the stream must not close it when it is collected.
                GC.SuppressFinalize(fs);
                return fs.SafeFileHandle;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]CreateFile:" + lpFileName + "," + e.Message);
                return new SafeFileHandle(new IntPtr(-1), false);
            }
        }

        public static bool BackupFile(string path, bool copyonly)
        {
            string version = null;
            return BackupFileAndGetFileName(path, copyonly, ref version);
        }

        /// <summary>
        /// Puts the current item into the versions folder, as a copy or by moving it; a folder can
        /// only be moved. version is the path of the version made.
        /// </summary>
        public static bool BackupFileAndGetFileName(string path, bool copyonly, ref string version)
        {
            string p = Native(path);
            if (!FileExists(p) || (copyonly && Directory.Exists(p)))
                return false;
            string target = GetVersionName(p);
            bool ok = copyonly ? CopyFile(p, target) : Move(p, target, false);
            if (ok)
                version = target;
            return ok;
        }

        /// <summary>
        /// Moves the item into the versions folder and adds to its memo who removed it and when:
        /// "[tag]time;user id" (d for delete, r for restore).
        /// </summary>
        public static bool BackupFileForDeleteWithTag(string path, string UserId, string Tag)
        {
            string p = Native(path);
            if (!FileExists(p))
                return false;
            string memo = ReadFileMemo(p);
            string[] lines = string.IsNullOrEmpty(memo) ? new string[0] : memo.Split('\n');
            string changed = lines.Length > 0 ? lines[0] : File.GetLastWriteTimeUtc(p).ToString("u");
            string updater = lines.Length > 1 ? lines[1] : "";
            string target = GetVersionName(p);
            if (!Move(p, target, false))
                return false;
            WriteFileMemo(target, changed + "\n" + updater + "\n[" + Tag + "]" + DateTime.Now.ToUniversalTime().ToString("u") + ";" + UserId);
            return true;
        }

        static string GetVersionName(string path)
        {
            string vers = Path.Combine(Path.GetDirectoryName(path), FileSysConstants.VersionContainerName);
            if (!Directory.Exists(vers))
            {
                Directory.CreateDirectory(vers);
                HideFileFolder(vers);
            }
            return Path.Combine(vers, Path.GetFileName(path) + "@@" + DateTime.Now.Ticks);
        }

        /// <summary>
        /// Block signatures of the file for rsync-style uploads: per block the 4-byte rolling
        /// checksum (little-endian) and the 16-byte MD5, over the plain content (a store with
        /// data-at-rest encryption passes its encrypted password). Null when the file cannot be read.
        /// </summary>
        public static byte[] GetFileRSyncCheckSum(string path, string daerpwd, ref long blocksize)
        {
            if (blocksize <= 0)
                blocksize = 4096;
            DataAtRestEncryptor dare = string.IsNullOrEmpty(daerpwd) ? null : new DataAtRestEncryptor(AccessTicket.Decrypt(daerpwd, 1));
            using (FileStream fs = OpenReadStream(path))
            using (MD5 md5 = MD5.Create())
            using (MemoryStream sig = new MemoryStream())
            {
                if (fs == null)
                    return null;
                byte[] block = new byte[blocksize];
                int n;
                while ((n = ReadBlock(fs, block)) > 0)
                {
                    if (dare != null)
                        dare.DecryptInplace(block, 0, n);
                    uint a = 0, b = 0;
                    for (int i = 0; i < n; i++)
                    {
                        a += block[i];
                        b += (uint)(n - i) * block[i];
                    }
                    uint weak = (a & 0xffff) | (b << 16);
                    sig.Write(BitConverter.GetBytes(weak), 0, 4);
                    sig.Write(md5.ComputeHash(block, 0, n), 0, 16);
                }
                return sig.ToArray();
            }
        }

        static int ReadBlock(Stream s, byte[] block)
        {
            int total = 0, n;
            while (total < block.Length && (n = s.Read(block, total, block.Length - total)) > 0)
                total += n;
            return total;
        }

        [DllImport("libc", EntryPoint = "access", SetLastError = true)]
        static extern int access(string path, int mode);

        static bool HasAccess(string path, int mode)
        {
            try
            {
                return access(Native(path), mode) == 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public static bool DirectoryHasWritePermission(string path)
        {
            return HasAccess(path, 2 | 1);
        }

        public static void DirectoryHasPermission(string path, ref bool canEnum, ref bool canCreate)
        {
            canEnum = HasAccess(path, 4 | 1);
            canCreate = HasAccess(path, 2 | 1);
        }

        /// <summary>
        /// Writes a whole file through an upload ticket: one chunk, then the commit.
        /// </summary>
        public static FAILED_REASON UploadFilebyTicket(string t, byte[] data)
        {
            FAILED_REASON ret = UploadFilebyTicketWithOffset(t, new MemoryStream(data), data.Length, "0");
            if (ret != FAILED_REASON.SUCCESS)
                return ret;
            return UploadFilebyTicketWithOffset(t, null, 0, "-1");
        }

        /// <summary>
        /// One step of an upload through the one-time ticket of a file-server upload URL
        /// (FileSysWorker.UploadFile): Size bytes of the stream go to a temporary file beside the
        /// target at Offset; Offset "-1" commits the temporary file as the target (through the
        /// namespace server when the ticket carries a lock). Tickets older than 12 hours are refused.
        /// </summary>
        public static FAILED_REASON UploadFilebyTicketWithOffset(string t, Stream s, long Size, string Offset)
        {
            if (string.IsNullOrEmpty(t))
                return FAILED_REASON.INVALID_TICKET;
            string[] parts;
            try
            {
                parts = FileSysWorker.GetFileDownloadUploadTicketInfo(t.Replace(':', '+').Replace('|', '/').Replace("%7C", "/").Replace("%7c", "/"));
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]UploadFilebyTicket, bad ticket:" + e.Message);
                return FAILED_REASON.INVALID_TICKET;
            }
            if (parts.Length < 4)
                return FAILED_REASON.INVALID_TICKET;
            DateTime made;
            if (!DateTime.TryParse(parts[3], out made) || (DateTime.Now - made).TotalHours > 12)
                return FAILED_REASON.ACCESS_DENIED;
            long offset = long.Parse(Offset);
            try
            {
                using (Impersonation im = new Impersonation(parts[1], parts[2], parts[0]))
                {
                    string target = im.m_ActualPath;
                    string temp = target + "_$tmp" + AccessTicket.GetSha1Hash(t).Substring(0, 8);
                    if (offset >= 0)
                    {
                        EnsureDirExist(Path.GetDirectoryName(Native(temp)));
                        using (FileStream fs = new FileStream(Native(temp), offset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                        {
                            fs.Seek(offset, SeekOrigin.Begin);
                            byte[] buffer = new byte[1024 * 1024];
                            long left = Size;
                            int read;
                            while (left > 0 && (read = s.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                            {
                                fs.Write(buffer, 0, read);
                                left -= read;
                            }
                        }
                        return FAILED_REASON.SUCCESS;
                    }

                    if (!File.Exists(Native(temp)))
                        return FAILED_REASON.NOT_FOUND;
                    ResetCreateTime(temp);
                    if (parts.Length >= 7 && !string.IsNullOrEmpty(parts[6]))
                    {
                        VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();
                        client.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
                        Result r = client.Storage_RenameFileWithLockId(parts[1], parts[2], parts[0], parts[6], temp);
                        if (r != null && r.Success)
                            return FAILED_REASON.SUCCESS;
                    }
                    else if (MoveOrReplaceFileEx(temp, target))
                        return FAILED_REASON.SUCCESS;
                    DelFile(temp);
                    return FAILED_REASON.ACCESS_DENIED;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSys]UploadFilebyTicket:" + parts[0] + "," + e.Message);
                return FAILED_REASON.INTERNAL_ERROR;
            }
        }
    }
}
