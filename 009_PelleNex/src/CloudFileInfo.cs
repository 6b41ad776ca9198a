/*
 * Turns a FileNode from the cloud listing into a flat record of Windows-style attributes, sizes,
 * ETag and FILETIME timestamps, and wraps a local path for size and hash lookups. The
 * CloudFileInfo(FileNode) constructor fills the attribute bit, name, both sizes, permissions, ETag
 * and two timestamps. The remaining state and flag properties stay at their default values until
 * something sets them. Each conversion that can fail is caught on its own, so a bad ETag or date
 * leaves only that field at zero. The Display properties turn stored FILETIME numbers back into
 * text and fall back to the raw number.
 */
using System;
using System.IO;
using user;

namespace PelleNex
{
    /// <summary>
    /// Bit values for dwFileAttributes that match the Win32 FILE_ATTRIBUTE_* flags of the same
    /// names, so they can be combined with | and tested with &amp;.
    /// </summary>
    public class CloudFileInfoFileAttributes
    {
        public const UInt32 FILE_ATTRIBUTE_DIRECTORY = 0x10;
        public const UInt32 FILE_ATTRIBUTE_HIDDEN = 0x02;
        public const UInt32 FILE_ATTRIBUTE_NORMAL = 0x80;
    }

    public class CloudFileInfo
    {
        /// <summary>
        /// Leaves every property at its default, for callers that fill the properties themselves.
        /// </summary>
        public CloudFileInfo()
        {
        }

        public CloudFileInfo(FileNode fn)
        {
            // A folder gets only the directory bit and a file only the normal bit, so IsFolder
            // afterwards reports the same answer as fn.IsFolder.
            if (fn.IsFolder)
            {
                dwFileAttributes = CloudFileInfoFileAttributes.FILE_ATTRIBUTE_DIRECTORY;
            }
            else
            {
                dwFileAttributes = CloudFileInfoFileAttributes.FILE_ATTRIBUTE_NORMAL;
            }

            RecordName = fn.Key;
            CloudSize = (UInt64)fn.Size;
            // Size and CloudSize start from the same cloud size here but are separate settable
            // properties.
            Size = (UInt64)fn.Size;
            Perms = fn.Perm;

            ETagStr = fn.ETag;
            // An ETag that is not a plain decimal number makes Parse throw. ETag then stays 0
            // while ETagStr still holds the text. For example, "123" gives ETag 123.
            try
            {
                if (!string.IsNullOrEmpty(ETagStr))
                {
                    ETag = UInt64.Parse(ETagStr);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // LastModified is text read by DateTime.Parse with the current culture. ToFileTime
                // turns it into 100-nanosecond intervals since the Windows FILETIME epoch.
                // Unparsable text leaves LastModifyTime at 0.
                LastModifyTime = (UInt64)DateTime.Parse(fn.LastModified).ToFileTime();
            }
            catch (Exception)
            {
            }

            try
            {
                // ToFileTime throws for times before the FILETIME epoch, and that case leaves
                // CreationTime at 0.
                CreationTime = (UInt64)fn.CreateTime.ToFileTime();
            }
            catch (Exception)
            {
            }
        }

        public string RecordName { get; set; }

        public UInt32 dwFileAttributes { get; set; }

        public UInt64 Size { get; set; }

        public UInt64 CreationTime { get; set; }

        public UInt64 LastModifyTime { get; set; }

        public Int64 LastAccessTime { get; set; }

        public Int64 ChangeTime { get; set; }

        public UInt32 State { get; set; }

        public UInt32 Dirty { get; set; }

        public UInt32 Flag { get; set; }

        public UInt64 SyncedOffset { get; set; }

        public UInt32 Uploading { get; set; }

        public UInt32 NewFile { get; set; }

        public UInt64 ETag { get; set; }

        public UInt32 Deleting { get; set; }

        public UInt64 CloudSize { get; set; }

        public UInt32 Perms { get; set; }

        public UInt64 DETag { get; set; }

        public UInt32 Offline { get; set; }

        public UInt64 ChangeVer { get; set; }

        public string ETagStr { get; set; }

        public UInt32 CacheDirty { get; set; }

        public UInt64 CacheTime { get; set; }

        public Int64 FileAccessPosition { get; set; }

        public Boolean PendingDelete { get; set; }

        public Boolean IsFolder
        {
            get
            {
                // Any value with the 0x10 bit set counts as a folder, whatever other bits are also
                // set.
                if ((dwFileAttributes & CloudFileInfoFileAttributes.FILE_ATTRIBUTE_DIRECTORY) > 0)
                {
                    return true;
                }

                return false;
            }
        }

        public Boolean IsUploading { get => Uploading != 0; }

        public Boolean IsDirty { get => Dirty != 0; }

        public Boolean IsNew { get => NewFile != 0; }

        public string DisplayModifyTime
        {
            get
            {
                try
                {
                    // The stored value is cast to long. FromFileTime throws for values it cannot
                    // represent, including any above long.MaxValue, which turn negative in the
                    // cast. The raw number is then returned as text.
                    var t = DateTime.FromFileTime((long)LastModifyTime);
                    var t2 = t.ToLocalTime();
                    return t2.ToString();
                }
                catch (Exception)
                {
                }

                return LastModifyTime.ToString() ?? "";
            }
        }

        public string DisplayCreateTime
        {
            get
            {
                try
                {
                    var t = DateTime.FromFileTime((long)CreationTime);
                    var t2 = t.ToLocalTime();
                    return t2.ToString();
                }
                catch (Exception)
                {
                }

                return CreationTime.ToString() ?? "";
            }
        }

        public string DisplayChangeTime
        {
            get
            {
                try
                {
                    var t = DateTime.FromFileTime(ChangeTime);
                    var t2 = t.ToLocalTime();
                    return t2.ToString();
                }
                catch (Exception)
                {
                }

                return ChangeTime.ToString() ?? "";
            }
        }

        public string DisplayAccessTime
        {
            get
            {
                try
                {
                    var t = DateTime.FromFileTime(LastAccessTime);
                    var t2 = t.ToLocalTime();
                    return t2.ToString();
                }
                catch (Exception)
                {
                }

                return ChangeTime.ToString() ?? "";
            }
        }

        public CloudInfoOps Operation { get; set; }
    }

    public class LocalFile
    {
        private string mFilePath;

        public LocalFile(string FilePath)
        {
            mFilePath = FilePath;
        }

        /// <summary>
        /// Opens a new read stream on each access, and the caller owns it and must dispose it.
        /// </summary>
        public FileStream FileContent => File.OpenRead(mFilePath);

        /// <summary>
        /// A new FileInfo is built on each access, so FileSize re-reads the length from disk every
        /// time and throws if the file is missing.
        /// </summary>
        public FileInfo Info => new FileInfo(mFilePath);

        public Int64 FileSize => Info.Length;

        public string FileHash
        {
            get
            {
                // Any failure, such as a missing or locked file or an error inside GetStreamHash,
                // yields null rather than an exception.
                try
                {
                    using (var fr = FileContent)
                    {
                        return ClientOSEnv.GetStreamHash(fr, FileSize);
                    }
                }
                catch (Exception)
                {
                }

                return null;
            }
        }
    }
}
