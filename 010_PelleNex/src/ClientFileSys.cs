/*
 * Keeps local on-disk copies of cloud files under a cache folder in the user profile, and keeps
 * their total size within a configured limit. LocalCachedFile maps each cloud path to a cache
 * path, shortening long Windows paths and rewriting names that start with "._". It then reads,
 * writes, resizes, renames and deletes that copy through a FileStream opened by OpenFileStream or
 * OpenCacheFile. Its deletes report the bytes removed to the shared manager in
 * ClientFileSystem.mCacheMgr, so the running total follows the disk. LocalFileCacheManager's
 * worker thread counts the cache once, then wakes periodically and purges old, closed, clean files
 * once the total passes the limit.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelleNex
{
    /// <summary>
    /// One cached copy of a single cloud file; the instance members need OpenFileStream to succeed
    /// first, because they use mFileStream directly.
    /// </summary>
    public class LocalCachedFile
    {
        private string mCloudPath;
        private string mLocalPath;
        private FileStream mFileStream;
        /// <summary>
        /// Root folder shared by every cache path; the path conversions below add to it or strip it
        /// as a plain string prefix.
        /// </summary>
        public static string mCacheRoot = ClientOSEnv.ProfileUserPathRoot + LocalOSFileSys.PathSeperator + "cache";
        
        public LocalCachedFile(string CloudPath)
        {
            mCloudPath = CloudPath;
            // The local path is fixed at construction, so later renames of the cloud file do not
            // move an existing instance.
            mLocalPath = GetLocalPathFromCloudPath(mCloudPath);
        }

        /// <summary>
        /// Builds the cache path as root plus the possibly shortened cloud path and then goes
        /// through EnsureLocalDirExists. Any caller that only looks up a path, such as
        /// IsCacheMissing or RenameFileCahe, therefore goes through the same directory step.
        /// </summary>
        private static String GetLocalPathFromCloudPath(String cpath)
        {
            String lpath = mCacheRoot + GetShortCloudPath(cpath); //put everything into local cache
            if (LocalOSFileSys.PathSeperator == "\\")
            {
                // Windows separators are applied before the "._" rewrite below, so that rewrite
                // only sees forward slashes where the separator is "/".
                lpath = lpath.Replace("/", "\\");
            }
            // Names starting with "._" are stored with a "$$" prefix instead;
            // RecurScanCacheFolderPurge maps "/$$" back to "/._" when it rebuilds the cloud path.
            lpath = lpath.Replace("/._", "/$$");
            LocalOSFileSys.EnsureLocalDirExists(lpath, true); //make sure its locally avaliable
            GTrace.TraceI("[LocalFileCache][loc]" + cpath + "===>" + lpath);
            return lpath;
        }

        //do not create the folders
        public static String GetCloudPathFromLocalPath(String lpath)
        {
            // Drops the cache root and the one separator after it, then normalises to forward
            // slashes. The lpath must therefore begin with mCacheRoot, or the cut lands in the
            // wrong place.
            String cpath = lpath.Substring(mCacheRoot.Length + 1).Replace("\\", "/");

            //fix paths with sb name in it. 
            if (cpath.Contains(".sb-"))
            {
                // For ".sb-" paths the file name loses its "$$" marker and everything from its
                // last ".sb-". A parent folder containing ".sb-" is dropped entirely, keeping only
                // what lies before the last "/".
                string filename = System.IO.Path.GetFileName(cpath).Replace("$$", "");
                string pathname = System.IO.Path.GetDirectoryName(cpath);

                if (filename.Contains(".sb-"))
                {
                    int sb = filename.LastIndexOf(".sb-");
                    if (sb >= 0)
                    {
                        filename = filename.Substring(0, sb);
                    }
                }

                if (pathname.Contains(".sb-"))
                {
                    int sb = pathname.LastIndexOf("/");
                    if (sb >= 0)
                    {
                        pathname = pathname.Substring(0, sb);
                    }
                    else
                    {
                        pathname = "";
                    }
                }

                // Example with "/" as separator: "docs/a.txt.sb-123" gives filename "a.txt" and
                // pathname "docs". These join to "docs/a.txt", which the step below turns into
                // "/docs/a.txt".
                cpath = pathname + LocalOSFileSys.PathSeperator + filename;
            }
            else
            {
                // Here the "$$" marker is simply removed, so "dir/$$name" becomes "dir/name"
                // rather than "dir/._name".
                cpath = cpath.Replace("/$$", "/");
            }
            // The result always starts with a separator, even when pathname came out empty.
            if (!cpath.StartsWith(LocalOSFileSys.PathSeperator))
            {
                cpath = LocalOSFileSys.PathSeperator + cpath;
            }

            GTrace.TraceI("[LocalFileCache][getCloudfromLocal]" + lpath + "===>" + cpath);
            return cpath;
        }

        //we are running into problem where ntfs has file path names longer than 255 chars, which will fail lstat, and throw error even with 3rd party api
        //to deal with the problem, we need to re-map long path names to tinier ones. 

        public static String GetShortCloudPath(String cpath)
        {
            // Paths under 256 characters, and every path on Unix, are returned unchanged; only
            // long paths on other platforms are shortened.
            if (cpath.Length < 256 || System.Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return cpath;
            }

            //shorten the cloud path to local path
            // <name>/<name>    

            CloudPath acp = new CloudPath(cpath);
            // A file directly under the root keeps its full long path, because only folder
            // segments and the name get cut.
            if (acp.Container == "/") //does not shorten
            {
                return cpath;
            }

            string c = acp.Container;
            if (c.StartsWith("/"))
            {
                c = c.Substring(1);
            }

            string[] ParentDirs = c.Split('/');

            System.Text.StringBuilder sbSP = new System.Text.StringBuilder();
            // Every folder segment is cut to its first 20 characters. For example,
            // "/abcdefghijklmnopqrstuvwxyz/x" becomes "/abcdefghijklmnopqrst/x".
            foreach (string s in ParentDirs)
            {
                if (s.Length <= 20)
                {
                    sbSP.Append("/" + s);
                }
                else
                {
                    sbSP.Append("/" + s.Substring(0, 20));
                }
            }

            // The name is cut to 20 characters but keeps its extension from the last dot. For
            // example, "averyveryverylongfilename.txt" becomes "averyveryverylongfil.txt", and a
            // name with no dot is cut to 20 characters flat.
            if (acp.RelName.Length <= 20)
            {
                sbSP.Append("/" + acp.RelName);
            }
            else
            {
                int extoffset = acp.RelName.LastIndexOf(".");
                //no extension, need to match up ntfs limit
                if (extoffset == -1)
                {
                    sbSP.Append("/" + acp.RelName.Substring(0, 20));
                }
                else
                {
                    string rn = acp.RelName.Substring(0, extoffset);
                    string ext = acp.RelName.Substring(extoffset);
                    if (rn.Length <= 20)
                    {
                        sbSP.Append("/" + rn);
                    }
                    else
                    {
                        sbSP.Append("/" + rn.Substring(0, 20));
                    }

                    sbSP.Append(ext);
                }
            }


            // Two long paths that share their first 20 characters per segment map to the same
            // cache file.
            return sbSP.ToString();
        }

        /// <summary>
        /// data holds only the bytes actually read, so it is shorter than maxCount past end of
        /// file.
        /// </summary>
        public WOSRESULT ReadFile(out byte[] data, long offset, int maxCount) 
        {
            data = null;
            try
            {
                // Reads at an absolute offset; the stream position is shared with WriteFile, which
                // also seeks first on each call.
                mFileStream.Seek(offset, System.IO.SeekOrigin.Begin);
                data = new byte[maxCount];
                // One Read call fills as much as it returns; the array is then trimmed to that
                // count, so an offset at or past the end yields an empty array.
                int read = mFileStream.Read(data, 0, data.Length);
                if (read < data.Length)
                {
                    Array.Resize(ref data, read);
                }

                return WOSRESULT.WR_SUCCESS;
            }
            catch(Exception ex)
            {
                GTrace.TraceE("[LocalCacheFile][read][failed][ex]" + mLocalPath + "," + ex.ToString());
                // On failure data stays null, unless the exception came after the buffer was
                // allocated.
                return new WOSRESULT(ex);
            }
        }

        //write a cache file
        // offset, where to start write
        // data, the data
        // size, amount of data to write, -1 for data.Length
        public WOSRESULT WriteFile(out int numberOfBytesWritten, long offset, byte[] data, int size = -1)
        {
            numberOfBytesWritten = 0;
            if (size == -1)
            {
                // A size of -1 means the whole array; any other value must fit within data.
                size = data.Length;
            }
            try
            {
                // Seeking past the current end and writing extends the file, so writes can arrive
                // out of order.
                mFileStream.Seek(offset, System.IO.SeekOrigin.Begin);
                mFileStream.Write(data, 0, size);
                // The count is reported only after Write returns, so it stays 0 when an exception
                // is caught.
                numberOfBytesWritten = size;

                return WOSRESULT.WR_SUCCESS;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[LocalCacheFile][write][failed][ex]" + mLocalPath + "," + ex.ToString());
                return new WOSRESULT(ex);
            }
        }

        public WOSRESULT OpenFileStream()
        {
            try
            {
                // A null stream is turned into a WOS_FILE_OPEN_FAILED result instead of being left
                // for the read and write calls to hit.
                mFileStream = LocalOSFileSys.GetLocalFileReadWriteStream(mLocalPath);
                if (mFileStream == null)
                {
                    GTrace.TraceE("[LocalCacheFile][open][failed]" + mLocalPath);
                    return new WOSRESULT(WOSRESULT.WOS_FILE_OPEN_FAILED, "failed to open cache file:" + mLocalPath);
                }
                else
                {
                    GTrace.TraceI("[LocalCacheFile][open][succ]" + mLocalPath);
                    return WOSRESULT.WR_SUCCESS;
                }
            }
            catch(Exception ex)
            {
                GTrace.TraceE("[LocalCacheFile][open][failed]ex:" + mLocalPath + "," + ex.ToString());
                return new WOSRESULT(ex);
            }
        }

        /// <summary>
        /// Safe to call more than once: the stream is nulled after disposal, and a second call only
        /// logs. Exceptions are logged, not thrown.
        /// </summary>
        public void Close()
        {
            {
                try
                {
                    GTrace.TraceI("[LocalCacheFile][close]" + mLocalPath);
                    if (mFileStream != null)
                    {
                        mFileStream.Close();
                        mFileStream.Dispose();
                        mFileStream = null;
                    }
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[LocalCacheFile][close]ex:" + mLocalPath + "," + ex.ToString());
                }
            }
        }

        public void Delete()
        {
            try
            {
                if (LocalOSFileSys.FileExists(mLocalPath))
                {
                    // The size is taken before deleting so that the manager's running total drops
                    // by exactly the bytes removed.
                    long size = new System.IO.FileInfo(mLocalPath).Length;
                    LocalOSFileSys.DeleteFile(mLocalPath);
                    ClientFileSystem.mCacheMgr.DecreaseCacheSize(size);
                    GTrace.TraceE("[LocalCacheFile][delete]" + mLocalPath);
                }
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[LocalCacheFile][delete]ex: " + mLocalPath + ", " + exc.ToString());
            }
        }

        /// <summary>
        /// Sets the exact length, growing or truncating, and returns the length afterwards; -1
        /// means SetLength failed.
        /// </summary>
        public long SetEndOfFile(long length)
        {
            try
            {
                mFileStream.SetLength(length);
                return mFileStream.Length;
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[LocalCacheFile][setalloc][ex]" + mLocalPath + "," + mFileStream.Length.ToString() + "," + length.ToString() + "," + exc.ToString());
            }

            return -1;
        }

        /// <summary>
        /// Only truncates: a request larger than the current length leaves the file as it is. For
        /// example, on a 1000-byte file a request of 4096 returns 1000, and a request of 500
        /// returns 500.
        /// </summary>
        public long SetAllocation(long length)
        {
            if (mFileStream.Length < length)
            {
                GTrace.TraceE("[LocalCacheFile][setalloc][nochange]" + mLocalPath + "," + mFileStream.Length.ToString() + "," + length.ToString());
                return mFileStream.Length;
            }

            try
            {
                mFileStream.SetLength(length);
                return mFileStream.Length;
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[LocalCacheFile][setalloc][ex]" + mLocalPath + "," + mFileStream.Length.ToString() + "," + length.ToString() + "," + exc.ToString());
            }

            return -1;
        }

        public static WOSRESULT OpenCacheFile(out LocalCachedFile cFile, string CloudFilePath)
        {
            // The instance is returned only when its stream opened; on failure the out value is
            // null and the result carries the reason.
            cFile = new LocalCachedFile(CloudFilePath);
            WOSRESULT res = cFile.OpenFileStream();
            if (!res.Success)
            {
                cFile = null;
            }
            return res;
        }

        /// <summary>
        /// Both paths are mapped through GetLocalPathFromCloudPath, so both go through the
        /// directory step. Each step logs its own failure and the method never throws.
        /// </summary>
        public static void RenameFileCahe(string oldcloudpath, string newcloudpath)
        {
            string locpath = LocalCachedFile.GetLocalPathFromCloudPath(newcloudpath);
            string oldlocpath = LocalCachedFile.GetLocalPathFromCloudPath(oldcloudpath);
            GTrace.TraceI("[LocalCacheFile][rename]" + oldlocpath + "===>" + locpath);

            try
            {
                // Any file already at the target is removed first so that the rename does not
                // collide with it.
                LocalOSFileSys.DeleteFile(locpath); //make sure its not there
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[LocalCacheFile][rename]" + oldlocpath + "===>" + locpath + ", failed to delete original:" + exc.ToString());
            }

            try
            {
                LocalOSFileSys.RenameFile(oldlocpath, locpath);
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[LocalCacheFile][rename]" + oldlocpath + "===>" + locpath + ", failed to delete original:" + exc.ToString());
            }
        }

        //very tricky, trying to resolve the problem where we flush cache when still writting the file or the file is locked.
        public static string GetFileCacheForUpload(string cloudpath)
        {
            String locPath = LocalCachedFile.GetLocalPathFromCloudPath(cloudpath);
            // The tick count makes each snapshot name unique. PurgeCacheFile skips any path
            // containing "_$gtu", so the snapshot survives purges while it is uploaded.
            String newCachePath = locPath + "_$gtu" + DateTime.Now.Ticks;
            GTrace.TraceI("[LocalCacheFile][cacheforput]" + locPath + "===>" + newCachePath);

            try
            {
                // The copy lets the upload read a stable file while the original may still be
                // written or locked.
                if (LocalOSFileSys.CopyFile(locPath, newCachePath, true))
                {
                    return newCachePath;
                }
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[LocalCacheFile][rename]" + locPath + "===>" + newCachePath + ", failed to delete original:" + exc.ToString());
            }

            // Falls back to the live cache file when the copy reports failure or throws.
            return locPath;
        }

        public static void RemoveCacheRemains(string cloudpath)
        {
            String locPath = LocalCachedFile.GetLocalPathFromCloudPath(cloudpath);
            try
            {
                // The mapped path may be a folder or a file. Removing a folder does not change the
                // manager's total; removing a file lowers it by the file's size.
                if (LocalOSFileSys.FolderExists(locPath))
                {
                    LocalOSFileSys.DeleteFolder(locPath);
                    GTrace.TraceI("[LocalCacheFile][removeremains]: " + locPath);
                }

                if (LocalOSFileSys.FileExists(locPath))
                {
                    long size = new System.IO.FileInfo(locPath).Length;
                    LocalOSFileSys.DeleteFile(locPath);
                    ClientFileSystem.mCacheMgr.DecreaseCacheSize(size);
                    GTrace.TraceI("[LocalCacheFile][removeremains]: " + locPath);
                }
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[LocalCacheFile][rename] failed to remove: " + locPath + " with error ===>" + exc.ToString());
            }
        }

        //purge a cached file under our cache control
        public static void DeleteCacheFile(string cpath, ulong Size, bool outside=false)
        {
            GTrace.TraceI(string.Format("[LocalFileCache][deletefile]{0},{1}", cpath, Size));
            try
            {
                // Files that are currently open are never touched.
                if (!CloudFileHandleMgr.IsFileOpened(cpath))
                {
                    // Only when outside is true does the database check run, sparing files still
                    // uploading or dirty. An unknown file (null info) is still deleted.
                    if (outside)
                    {
                        CloudFileInfo cfi = FileSysDB.GetCloudFileInfo(cpath, false);
                        if (cfi != null)
                        {
                            if (cfi.IsUploading || cfi.IsDirty)
                            {
                                return;
                            }
                        }
                    }

                    // The path is built by plain concatenation, without GetShortCloudPath or the
                    // "._" rewrite.
                    string fpath = mCacheRoot + cpath;
                    if (LocalOSFileSys.FileExists(fpath))
                    {
                        // A Size of 0 means the caller does not know it, so it is read from disk
                        // before deleting.
                        if (Size == 0)
                        {
                            Size = (ulong)(new FileInfo(fpath).Length);
                        }
                        LocalOSFileSys.DeleteFile(fpath);
                        GTrace.TraceI("[LocalCacheFile][deletefile]: " + cpath);
                        ClientFileSystem.mCacheMgr.DecreaseCacheSize((long)Size);
                    }

                    string fn = Path.GetFileName(fpath);
                    // The companion "$$"-prefixed file beside the data file is also removed, and
                    // the total is lowered by a fixed 4096 bytes for it.
                    string fattr = Path.GetDirectoryName(fpath) + LocalOSFileSys.PathSeperator + "$$" + fn;
                    if (LocalOSFileSys.FileExists(fattr))
                    {
                        LocalOSFileSys.DeleteFile(fattr);
                        GTrace.TraceI("[LocalCacheFile][deletefile] done: " + fattr);
                        ClientFileSystem.mCacheMgr.DecreaseCacheSize(4096L);
                    }
                }
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[LocalCacheFile][deletefile] failed to remove: " + cpath + " with error ===>" + exc.ToString());
            }
        }

        /// <summary>
        /// True only when no file exists at the mapped path; a folder at that path still counts as
        /// missing.
        /// </summary>
        public static bool IsCacheMissing(string cloudpath)
        {
            //file missing condition: if: the file is not there
            String locPath = LocalCachedFile.GetLocalPathFromCloudPath(cloudpath);
            if (!LocalOSFileSys.FileExists(locPath))
            {
                GTrace.TraceE("[LocalFileCache][isCacheMissing]" + cloudpath + ", missing cached file");
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Tracks the cache's total bytes in memory and runs a background thread that purges files when
    /// the total passes CacheLimit.
    /// </summary>
    public class LocalFileCacheManager
    {
        bool mEnd;
        /// <summary>
        /// Auto-reset event that Stop sets to wake the worker early; each Set releases a single
        /// wait.
        /// </summary>
        System.Threading.EventWaitHandle mNotifyEvent;
        System.Threading.Thread mWorkerThread;

        /// <summary>
        /// Running byte total. Deletes elsewhere lower it; the first scan sets it when it is 0.
        /// Increase, Decrease and Get take a lock on this instance.
        /// </summary>
        long mCacheSize;
        /// <summary>
        /// Bytes, read from the CacheLimitMB setting on each scan; 0 means no limit. For example,
        /// 100 MB gives 104857600.
        /// </summary>
        long CacheLimit;

        /// <summary>
        /// Set during a purge pass once the total drops below half the limit. Each recursion level
        /// checks it and stops early.
        /// </summary>
        bool halfReached;

        public LocalFileCacheManager()
        {
            mNotifyEvent = new System.Threading.EventWaitHandle(false,
                System.Threading.EventResetMode.AutoReset);
        }

        public void Start()
        {
            GTrace.TraceI("[LocalFileCacheManager]Start:" + LocalCachedFile.mCacheRoot + "\n");
            // mEnd is cleared before the thread starts, so a manager that was stopped can be
            // started again.
            mEnd = false;
            System.Threading.ThreadStart ts = new System.Threading.ThreadStart(this.WorkerFunc);
            mWorkerThread = new System.Threading.Thread(ts);
            mWorkerThread.Start();
        }

        public void Stop()
        {
            GTrace.TraceI("[LocalFileCacheManager]Stop\n");
            mEnd = true;
            if (mWorkerThread != null)
            {
                // Waking the worker lets it see mEnd without waiting out its 4 h 10 min timeout.
                // Join then waits for any scan in progress, which itself checks mEnd to leave
                // early.
                mNotifyEvent.Set();
                mWorkerThread.Join();
                mWorkerThread = null;
            }
        }

        public void IncreaseCacheSize(long Size)
        {
            lock (this)
            {
                mCacheSize += Size;
            }
        }

        public void DecreaseCacheSize(long Size)
        {
            lock (this)
            {
                mCacheSize -= Size;
            }
        }

        public long GetCacheSize()
        {
            lock (this)
            {
                return mCacheSize;
            }
        }

        /// <summary>
        /// True above 90% of the limit, and never when there is no limit. For example, with a 1000
        /// MB limit it turns true past 900 MB.
        /// </summary>
        public bool CacheIsFull()
        {
            if (CacheLimit == 0)
            {
                return false;
            }

            if (CacheLimit * 9 / 10 < mCacheSize)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts a scan above 70% of the limit, a lower bar than CacheIsFull's 90%. For example,
        /// with a 1000 MB limit it turns true past 700 MB.
        /// </summary>
        public bool NeedsScan()
        {
            GTrace.TraceI(string.Format("[LocalFileCacheManager][NeedsScan]{0}, Cache: {1}, Limit: {2}\n",
                LocalCachedFile.mCacheRoot, mCacheSize, CacheLimit));

            if (CacheLimit == 0)
            {
                return false;
            }

            if (CacheLimit * 7 / 10 < mCacheSize)
            {
                return true;
            }

            return false;
        }

        void WorkerFunc()
        {
            // The first scan runs at once, which also sets the size total and the limit before any
            // timed check.
            ScanCacheFolder();

            while (!mEnd)
            {
                // Returns true only when Stop set the event; on a timeout the loop falls through
                // to the size check.
                if (mNotifyEvent.WaitOne(new TimeSpan(4, 10, 0)))
                {
                    if (mEnd)
                    {
                        return;
                    }
                }

                if (NeedsScan())
                {
                    ScanCacheFolder();
                }
            }
        }

        private void ScanCacheFolder()
        {
            ScanInfo si = new ScanInfo();

            GTrace.TraceI(string.Format("[LocalFileCacheManager][scan]{0}, Limit: {1}\n",
                LocalCachedFile.mCacheRoot, CacheLimit));

            if (mCacheSize == 0)
            {
                //we need to count the cache size, only if its 0 (service restarted)
                RecurScanFolder(LocalCachedFile.mCacheRoot, si);
                // The total is recounted only when it is 0, so ongoing increases and decreases are
                // trusted after the first count.
                mCacheSize = si.Used; //reset cache size
                GTrace.TraceI(string.Format("[LocalFileCacheManager][scan]{0}, cache: {1}, Files: {2}, Folders: {3}\n",
                LocalCachedFile.mCacheRoot, CommonUtilsShared.FormatBytes(si.Used), si.FileCount, si.FolderCount));
            }

            CacheLimit = (long)WOSSettings.GetDWORD("CacheLimitMB", 0) * 1024 * 1024;
            if (CacheLimit == 0)
            {
                //no cache limit, just keep everything
                GTrace.TraceI("[LocalFileCacheManager][scan]" + LocalCachedFile.mCacheRoot + ", no cache limit\n");
                return;
            }

            // Purging starts only at or above the full limit, even though NeedsScan wakes the scan
            // at 70%.
            if (mCacheSize < CacheLimit)
            {
                //nothing to purge
                GTrace.TraceI(string.Format("[LocalFileCacheManager][scan]{0}, done: cache: {1}, Files: {2}, Folders: {3}, no need to purge\n",
                    LocalCachedFile.mCacheRoot, CommonUtilsShared.FormatBytes(si.Used), si.FileCount, si.FolderCount));
                return;
            }

            //try clearing out anything older than 5 days
            GTrace.TraceI(string.Format("[LocalFileCacheManager][purge][5]{0}, cache: {1}, Files: {2}, Folders: {3}, purged: {4}\n",
                LocalCachedFile.mCacheRoot, CommonUtilsShared.FormatBytes(si.Used), si.FileCount, si.FolderCount, CommonUtilsShared.FormatBytes(si.Purged)));
            // First pass: only files older than 5 days are removed, and the pass stops once the
            // total falls below half the limit. halfReached is reset because an earlier pass may
            // have left it set.
            halfReached = false;
            si = new ScanInfo();
            RecurScanCacheFolderPurge(LocalCachedFile.mCacheRoot, si, 5, true);
            GTrace.TraceI(string.Format("[LocalFileCacheManager][purge][5]{0}, cache: {1}-{2}, Files: {3}, Folders: {4}, purged: {5}\n",
                LocalCachedFile.mCacheRoot, mCacheSize, CommonUtilsShared.FormatBytes(si.Used), si.FileCount, si.FolderCount, CommonUtilsShared.FormatBytes(si.Purged)));

            if (mCacheSize < CacheLimit)
            {
                //nothing to purge
                GTrace.TraceI(string.Format("[LocalFileCacheManager][purge][5]{0}, done: cache: {1}-{2}, limit: {3}, purged older files\n",
                    LocalCachedFile.mCacheRoot, mCacheSize, CommonUtilsShared.FormatBytes(si.Used), CacheLimit));
                return;
            }

            //we have to clean up everything
            si = new ScanInfo();
            GTrace.TraceI(string.Format("[LocalFileCacheManager][purge][0]{0}, cache: {1}, Files: {2}, Folders: {3}, purged: {4}\n",
                LocalCachedFile.mCacheRoot, CommonUtilsShared.FormatBytes(si.Used), si.FileCount, si.FolderCount, CommonUtilsShared.FormatBytes(si.Purged)));
            // Second pass: days = 0 drops the age test, so any file that is closed, not checked
            // out and clean can go, again stopping at half the limit.
            RecurScanCacheFolderPurge(LocalCachedFile.mCacheRoot, si, 0, true);
            GTrace.TraceI(string.Format("[LocalFileCacheManager][purge][0]{0}, cache: {1}-{2}, Files: {3}, Folders: {4}, purged: {5}\n",
                LocalCachedFile.mCacheRoot, mCacheSize, CommonUtilsShared.FormatBytes(si.Used), si.FileCount, si.FolderCount, CommonUtilsShared.FormatBytes(si.Purged)));

            if (mCacheSize < CacheLimit)
            {
                //nothing to purge
                GTrace.TraceI(string.Format("[LocalFileCacheManager][purge][0]{0}, done: cache: {1}-{2}, Files: {3}, Folders: {4}, {5}, purged older and more\n",
                    LocalCachedFile.mCacheRoot, mCacheSize, CommonUtilsShared.FormatBytes(si.Used), si.FileCount, si.FolderCount, CommonUtilsShared.FormatBytes(si.Purged)));
                return;
            }

            GTrace.TraceI(string.Format("[LocalFileCacheManager][purge]{0}, done: cache: {1}-{2}, limit: {3}, purge not enough\n",
                LocalCachedFile.mCacheRoot, mCacheSize, CommonUtilsShared.FormatBytes(si.Used), CacheLimit));
        }

        void RecurScanFolder(string Base, ScanInfo info)
        {
            if (mEnd)
            {
                return;
            }

            // Any listing failure (null, not found, access denied or another reason) just ends
            // that branch. The count then covers only what could be listed.
            user.DirResult dr = ClientOSEnv.LocalListDir(Base, null);
            user.Result r = new user.Result();
            if (dr == null)
            {
                GTrace.TraceI("[RecurScanFolder][seeding]List dir null result:" + Base);
                return;
            }

            if (!dr.Success)
            {
                if (dr.Reason == user.FAILED_REASON.WOS_NOT_FOUND.ToString())
                {
                    //no sub folders
                    GTrace.TraceI("[RecurScanFolder][seeding]List dir, not found:" + Base + "," + dr.Reason);
                    return;
                }

                if (dr.Reason == user.FAILED_REASON.ACCESS_DENIED.ToString())
                {
                    //no sub folders
                    GTrace.TraceI("[RecurScanFolder][seeding]List dir, access denied:" + Base + "," + dr.Reason);
                    return;
                }

                GTrace.TraceI("[RecurScanFolder][seeding]List dir bad result:" + Base + "," + dr.Reason);
                return;
            }

            if (dr.Contents == null || dr.Contents.Count == 0)
            {
                GTrace.TraceI("[RecurScanFolder][seeding]List dir empty:" + Base);
                return;
            }

            foreach (user.FileNode fn in dr.Contents)
            {
                if (mEnd)
                {
                    return;
                }

                string fp = Base + LocalOSFileSys.PathSeperator + fn.Key;
                if (fn.IsFolder)
                {
                    info.FolderCount++;
                    RecurScanFolder(fp, info);
                }
                else
                {
                    info.FileCount++;
                    // Used sums the sizes of all files, including upload snapshots and "$$"
                    // attribute files.
                    info.Used += fn.Size;
                }
            }
        }

        void RecurScanCacheFolderPurge(string Base, ScanInfo info, int Days, bool stopHalf = true)
        {
            if (mEnd || halfReached)
            {
                return;
            }

            user.DirResult dr = ClientOSEnv.LocalListDir(Base, null);
            user.Result r = new user.Result();
            if (dr == null)
            {
                GTrace.TraceI("[RecurScanCacheFolderPurge][seeding]List dir null result:" + Base);
                return;
            }

            if (!dr.Success)
            {
                if (dr.Reason == user.FAILED_REASON.WOS_NOT_FOUND.ToString())
                {
                    //no sub folders
                    GTrace.TraceI("[RecurScanCacheFolderPurge][seeding]List dir, not found:" + Base + "," + dr.Reason);
                    return;
                }

                if (dr.Reason == user.FAILED_REASON.ACCESS_DENIED.ToString())
                {
                    //no sub folders
                    GTrace.TraceI("[RecurScanCacheFolderPurge][seeding]List dir, access denied:" + Base + "," + dr.Reason);
                    return;
                }

                GTrace.TraceI("[RecurScanCacheFolderPurge][seeding]List dir bad result:" + Base + "," + dr.Reason);
                return;
            }

            if (dr.Contents == null || dr.Contents.Count == 0)
            {
                GTrace.TraceI("[RecurScanCacheFolderPurge][seeding]List dir empty:" + Base);
                return;
            }

            foreach (user.FileNode fn in dr.Contents)
            {
                if (mEnd || halfReached)
                {
                    return;
                }

                string fp = Base + LocalOSFileSys.PathSeperator + fn.Key;
                if (fn.IsFolder)
                {
                    info.FolderCount++;
                    RecurScanCacheFolderPurge(fp, info, Days, stopHalf);
                }
                else
                {
                    // Rebuilds the cloud form from the local path: strips the root, uses "/" and
                    // turns the "$$" marker back into "._".
                    string cpath = fp.Substring(LocalCachedFile.mCacheRoot.Length).Replace("\\", "/").Replace("/$$", "/._");
                    if (PurgeCacheFile(fp, cpath, fn, Days))
                    {
                        info.Purged += fn.Size;
                        // The total is lowered here because PurgeCacheFile deletes with
                        // LocalOSFileSys directly, not through LocalCachedFile.Delete.
                        DecreaseCacheSize(fn.Size);

                        //update metadata purge
                        {
                            string fpath = cpath;
                            long Size = 0;
                            int attr = 0;
                            int attrReset = 0;
                            long LastModifiedTime = 0;
                            long modificationTime = fn.Size;
                            DateTime aTime = DateTime.Now.AddMinutes(-1).ToUniversalTime();
                            // Records in the file database that the local copy is gone, with a
                            // size of 0 and an access time one minute in the past.
                            FileSysDB.SyncOnClose(fpath, Size, (UInt32)attr, (UInt32)attrReset, LastModifiedTime, modificationTime,
                                aTime.Ticks);
                        }

                        // Example: with a 1000 MB limit, the pass stops once the total drops below
                        // 500 MB. PurgeCacheFromMMC passes stopHalf = false to purge everything it
                        // can.
                        if (stopHalf && CacheLimit * 0.5 > mCacheSize)
                        {
                            halfReached = true;
                        }
                    }
                    else
                    {
                        // Files that stay are counted in Used, so after a pass Used shows the
                        // bytes kept.
                        info.FileCount++;
                        info.Used += fn.Size;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes one cache file only if every check passes, in order. Upload snapshots, "$$"
        /// attribute files, files younger than days (unless days is 0), open files, checked-out
        /// files, files unknown to the database, and uploading or dirty files are all kept. It
        /// returns true only when the delete ran; any exception returns false.
        /// </summary>
        private bool PurgeCacheFile(string LocalPath, string realPath, user.FileNode fn, int days)
        {
            try
            {
                string cloudPath = LocalCachedFile.GetCloudPathFromLocalPath(LocalPath);

                GTrace.TraceI("[PurgeCacheFile][check]" + cloudPath + ", " + realPath + ", " + fn.LastModified);
                if (LocalPath.Contains("_$gtu"))
                {
                    GTrace.TraceI("[PurgeCacheFile][check]" + realPath + ", not old enough");
                    return false;
                }

                if (LocalPath.Contains("/$$"))
                {
                    GTrace.TraceI("[PurgeCacheFile][check]" + realPath + ", is just an attr");
                    return false;
                }

                if (days != 0)
                {
                    if (fn.LastModifiedTime.AddDays(days) > DateTime.Now)
                    {
                        GTrace.TraceI("[PurgeCacheFile][check]" + realPath + ", not old enough");
                        return false;
                    }
                }

                if (CloudFileHandleMgr.IsFileOpened(cloudPath))
                {
                    GTrace.TraceI("[PurgeCacheFile][check]" + cloudPath + ", openning");
                    return false;   //leave it alone, its openning
                }

                if (PendingCheckInMgr.isCheckedOut(cloudPath))
                {
                    GTrace.TraceI("[PurgeCacheFile][check]" + cloudPath + ", checked out");
                    return false;   //leave the checked out file alone
                }

                CloudFileInfo cfi = FileSysDB.GetCloudFileInfo(cloudPath, false);
                if (cfi == null)
                {
                    GTrace.TraceI("[PurgeCacheFile][check]" + cloudPath + ", not exist");
                    return false;   // not exist??
                }

                if (cfi.IsUploading || cfi.IsDirty)
                {
                    GTrace.TraceI("[PurgeCacheFile][check]" + cloudPath + ", uploading");
                    return false;   //the current active file, dont delete it
                }

                //erase it
                LocalOSFileSys.DeleteFile(LocalPath);
                GTrace.TraceI("[PurgeCacheFile][check]" + cloudPath + ", purged");
                return true;
            }
            catch (Exception exc)
            {
                GTrace.TraceI("[PurgeCacheFile][check]" + LocalPath + exc.ToString());
            }

            return false;
        }

        public void PurgeCacheFromMMC()
        {
            GTrace.TraceI(string.Format("[LocalFileCacheManager][purgeMMC]{0}, cache: {1}, Limit: {2}\n",
                LocalCachedFile.mCacheRoot, mCacheSize, CacheLimit));
            // Unlike the timed scan, this purges regardless of the limit: no age test and no
            // half-limit stop.
            halfReached = false;
            ScanInfo si = new ScanInfo();
            RecurScanCacheFolderPurge(LocalCachedFile.mCacheRoot, si, 0, false);
            GTrace.TraceI(string.Format("[LocalFileCacheManager][purgeMMC]{0}, cache: {1}-{2}, Files: {3}, Folders: {4}, {5}, purged all we could\n",
                LocalCachedFile.mCacheRoot, mCacheSize, CommonUtilsShared.FormatBytes(si.Used), si.FileCount, si.FolderCount, CommonUtilsShared.FormatBytes(si.Purged)));
        }
    }

    /// <summary>
    /// Totals from one scan or purge pass: bytes kept (Used), bytes removed (Purged), and the files
    /// kept and folders visited.
    /// </summary>
    public class ScanInfo
    {
        public long Used { set; get; }
        public long Purged { set; get; }
        public long FileCount { set; get; }
        public long FolderCount { set; get; }
    }
}
