using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PelleNex;
using SMBLibrary;

namespace macclientshell.ClientCore.ClientShellControl
{
    /// <summary>
    /// The cloud drive as the SMB server's file store: every call goes to ClientFileSystem, whose
    /// methods already have this shape and answer with WOSRESULT.StatusCode.
    /// </summary>
    public class ClientFileStore : INTFileStore
    {
        public NTStatus CreateFile(out object handle, out FileStatus fileStatus, string path, AccessMask desiredAccess, FileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, SecurityContext securityContext)
        {
            if ((createOptions & CreateOptions.FILE_DIRECTORY_FILE) != 0)
            {
                fileAttributes |= FileAttributes.Directory;
            }
            return ClientFileSystem.CreateFile(out handle, out fileStatus, CloudFileHandleMgr.NormalizePath(path), desiredAccess, fileAttributes, shareAccess, createDisposition, createOptions, securityContext).StatusCode;
        }

        public NTStatus CloseFile(object handle)
        {
            return ClientFileSystem.CloseFileHandle(handle).StatusCode;
        }

        public NTStatus ReadFile(out byte[] data, object handle, long offset, int maxCount)
        {
            return ClientFileSystem.ReadFile(out data, handle, offset, maxCount).StatusCode;
        }

        public NTStatus WriteFile(out int numberOfBytesWritten, object handle, long offset, byte[] data)
        {
            return ClientFileSystem.WriteFile(out numberOfBytesWritten, handle, offset, data).StatusCode;
        }

        public NTStatus FlushFileBuffers(object handle)
        {
            return NTStatus.STATUS_SUCCESS;
        }

        public NTStatus LockFile(object handle, long byteOffset, long length, bool exclusiveLock)
        {
            return NTStatus.STATUS_SUCCESS;
        }

        public NTStatus UnlockFile(object handle, long byteOffset, long length)
        {
            return NTStatus.STATUS_SUCCESS;
        }

        public NTStatus QueryDirectory(out List<QueryDirectoryFileInformation> result, object handle, string fileName, FileInformationClass informationClass)
        {
            result = null;
            List<CloudFileInfo> contents;
            WOSRESULT wr = ClientFileSystem.ListDir(out contents, handle);
            if (!wr.Success)
            {
                return wr.StatusCode;
            }
            result = new List<QueryDirectoryFileInformation>();
            Regex match = WildcardToRegex(fileName);
            foreach (CloudFileInfo cfi in contents)
            {
                if (match != null && !match.IsMatch(cfi.RecordName))
                {
                    continue;
                }
                QueryDirectoryFileInformation entry = GetDirectoryEntry(cfi, informationClass);
                if (entry == null)
                {
                    return NTStatus.STATUS_NOT_IMPLEMENTED;
                }
                result.Add(entry);
            }
            return NTStatus.STATUS_SUCCESS;
        }

        public NTStatus GetFileInformation(out FileInformation result, object handle, FileInformationClass informationClass)
        {
            result = null;
            CloudFileInfo cfi;
            WOSRESULT wr = ClientFileSystem.GetCloudFileInfo(out cfi, handle);
            if (!wr.Success)
            {
                return wr.StatusCode;
            }
            long size = cfi.IsFolder ? 0 : (long)cfi.Size;
            FileAttributes attr = GetAttributes(cfi);
            switch (informationClass)
            {
                case FileInformationClass.FileBasicInformation:
                    result = GetBasicInformation(cfi);
                    break;
                case FileInformationClass.FileStandardInformation:
                    result = GetStandardInformation(cfi);
                    break;
                case FileInformationClass.FileInternalInformation:
                    result = new FileInternalInformation();
                    break;
                case FileInformationClass.FileEaInformation:
                    result = new FileEaInformation();
                    break;
                case FileInformationClass.FileNetworkOpenInformation:
                    FileNetworkOpenInformation no = new FileNetworkOpenInformation();
                    no.CreationTime = ToDateTime(cfi.CreationTime);
                    no.LastAccessTime = ToDateTime((ulong)cfi.LastAccessTime);
                    no.LastWriteTime = ToDateTime(cfi.LastModifyTime);
                    no.ChangeTime = ToDateTime((ulong)cfi.ChangeTime);
                    no.AllocationSize = size;
                    no.EndOfFile = size;
                    no.FileAttributes = attr;
                    result = no;
                    break;
                case FileInformationClass.FileAttributeTagInformation:
                    FileAttributeTagInformation at = new FileAttributeTagInformation();
                    at.FileAttributes = attr;
                    result = at;
                    break;
                case FileInformationClass.FileStreamInformation:
                    FileStreamInformation si = new FileStreamInformation();
                    if (!cfi.IsFolder)
                    {
                        FileStreamEntry se = new FileStreamEntry();
                        se.StreamName = "::$DATA";
                        se.StreamSize = size;
                        se.StreamAllocationSize = size;
                        si.Entries.Add(se);
                    }
                    result = si;
                    break;
                case FileInformationClass.FileAllInformation:
                    FileAllInformation all = new FileAllInformation();
                    all.BasicInformation = GetBasicInformation(cfi);
                    all.StandardInformation = GetStandardInformation(cfi);
                    all.NameInformation.FileName = cfi.RecordName;
                    result = all;
                    break;
                default:
                    return NTStatus.STATUS_INVALID_INFO_CLASS;
            }
            return NTStatus.STATUS_SUCCESS;
        }

        public NTStatus SetFileInformation(object handle, FileInformation information)
        {
            if (information is FileBasicInformation)
            {
                FileBasicInformation bi = (FileBasicInformation)information;
                return ClientFileSystem.SetFileBasicInfo(handle, bi.FileAttributes, bi.CreationTime.Time ?? DateTime.MinValue,
                    bi.LastWriteTime.Time ?? DateTime.MinValue, bi.ChangeTime.Time ?? DateTime.MinValue, bi.LastAccessTime.Time ?? DateTime.MinValue).StatusCode;
            }
            if (information is FileEndOfFileInformation)
            {
                return ClientFileSystem.SetEndOfFile(handle, ((FileEndOfFileInformation)information).EndOfFile).StatusCode;
            }
            if (information is FileAllocationInformation)
            {
                return ClientFileSystem.SetAllocationOfFile(handle, ((FileAllocationInformation)information).AllocationSize).StatusCode;
            }
            if (information is FileDispositionInformation)
            {
                return ClientFileSystem.SetPendingDelete(handle, ((FileDispositionInformation)information).DeletePending).StatusCode;
            }
            if (information is FileRenameInformationType2)
            {
                FileRenameInformationType2 ri = (FileRenameInformationType2)information;
                return ClientFileSystem.Rename(handle, CloudFileHandleMgr.NormalizePath(ri.FileName), ri.ReplaceIfExists).StatusCode;
            }
            return NTStatus.STATUS_NOT_IMPLEMENTED;
        }

        public NTStatus GetFileSystemInformation(out FileSystemInformation result, FileSystemInformationClass informationClass)
        {
            const uint BytesPerSector = 512;
            const uint SectorsPerUnit = 8;
            long unit = BytesPerSector * SectorsPerUnit;
            long total = ClientFileSystem.DriveQuota / unit;
            long free = Math.Max(0, (ClientFileSystem.DriveQuota - ClientFileSystem.DriveUsed) / unit);
            result = null;
            switch (informationClass)
            {
                case FileSystemInformationClass.FileFsVolumeInformation:
                    FileFsVolumeInformation vi = new FileFsVolumeInformation();
                    vi.VolumeLabel = BrandingMgrBase.DriveLabel;
                    result = vi;
                    break;
                case FileSystemInformationClass.FileFsSizeInformation:
                    FileFsSizeInformation si = new FileFsSizeInformation();
                    si.TotalAllocationUnits = total;
                    si.AvailableAllocationUnits = free;
                    si.SectorsPerAllocationUnit = SectorsPerUnit;
                    si.BytesPerSector = BytesPerSector;
                    result = si;
                    break;
                case FileSystemInformationClass.FileFsFullSizeInformation:
                    FileFsFullSizeInformation fi = new FileFsFullSizeInformation();
                    fi.TotalAllocationUnits = total;
                    fi.CallerAvailableAllocationUnits = free;
                    fi.ActualAvailableAllocationUnits = free;
                    fi.SectorsPerAllocationUnit = SectorsPerUnit;
                    fi.BytesPerSector = BytesPerSector;
                    result = fi;
                    break;
                case FileSystemInformationClass.FileFsDeviceInformation:
                    FileFsDeviceInformation di = new FileFsDeviceInformation();
                    di.DeviceType = DeviceType.Disk;
                    di.Characteristics = DeviceCharacteristics.IsMounted;
                    result = di;
                    break;
                case FileSystemInformationClass.FileFsAttributeInformation:
                    FileFsAttributeInformation ai = new FileFsAttributeInformation();
                    ai.FileSystemAttributes = FileSystemAttributes.CasePreservedNames | FileSystemAttributes.UnicodeOnDisk;
                    ai.MaximumComponentNameLength = 255;
                    ai.FileSystemName = "NTFS";
                    result = ai;
                    break;
                case FileSystemInformationClass.FileFsSectorSizeInformation:
                    FileFsSectorSizeInformation ss = new FileFsSectorSizeInformation();
                    ss.LogicalBytesPerSector = BytesPerSector;
                    ss.PhysicalBytesPerSectorForAtomicity = BytesPerSector;
                    ss.PhysicalBytesPerSectorForPerformance = BytesPerSector;
                    ss.FileSystemEffectivePhysicalBytesPerSectorForAtomicity = BytesPerSector;
                    result = ss;
                    break;
                default:
                    return NTStatus.STATUS_INVALID_INFO_CLASS;
            }
            return NTStatus.STATUS_SUCCESS;
        }

        public NTStatus SetFileSystemInformation(FileSystemInformation information)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus GetSecurityInformation(out SecurityDescriptor result, object handle, SecurityInformation securityInformation)
        {
            result = null;
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus SetSecurityInformation(object handle, SecurityInformation securityInformation, SecurityDescriptor securityDescriptor)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus NotifyChange(out object ioRequest, object handle, NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
        {
            WOSRESULT wr = ClientFileSystem.NotifyChange(out ioRequest, handle, completionFilter, watchTree, outputBufferSize, onNotifyChangeCompleted, context);
            return wr.Success ? NTStatus.STATUS_PENDING : wr.StatusCode;
        }

        public NTStatus Cancel(object ioRequest)
        {
            return ClientFileSystem.CancelRequest(ioRequest).StatusCode;
        }

        public NTStatus DeviceIOControl(object handle, uint ctlCode, byte[] input, out byte[] output, int maxOutputLength)
        {
            output = null;
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        private static FileAttributes GetAttributes(CloudFileInfo cfi)
        {
            return cfi.IsFolder ? FileAttributes.Directory : FileAttributes.Normal;
        }

        private static DateTime ToDateTime(ulong FileTime)
        {
            try
            {
                if (FileTime != 0)
                    return DateTime.FromFileTimeUtc((long)FileTime);
            }
            catch (Exception)
            {
            }
            return DateTime.UtcNow;
        }

        private static FileBasicInformation GetBasicInformation(CloudFileInfo cfi)
        {
            FileBasicInformation bi = new FileBasicInformation();
            bi.CreationTime = ToDateTime(cfi.CreationTime);
            bi.LastAccessTime = ToDateTime((ulong)cfi.LastAccessTime);
            bi.LastWriteTime = ToDateTime(cfi.LastModifyTime);
            bi.ChangeTime = ToDateTime((ulong)cfi.ChangeTime);
            bi.FileAttributes = GetAttributes(cfi);
            return bi;
        }

        private static FileStandardInformation GetStandardInformation(CloudFileInfo cfi)
        {
            FileStandardInformation si = new FileStandardInformation();
            si.AllocationSize = cfi.IsFolder ? 0 : (long)cfi.Size;
            si.EndOfFile = si.AllocationSize;
            si.Directory = cfi.IsFolder;
            si.DeletePending = cfi.PendingDelete;
            si.NumberOfLinks = 1;
            return si;
        }

        private static QueryDirectoryFileInformation GetDirectoryEntry(CloudFileInfo cfi, FileInformationClass informationClass)
        {
            long size = cfi.IsFolder ? 0 : (long)cfi.Size;
            DateTime created = ToDateTime(cfi.CreationTime);
            DateTime modified = ToDateTime(cfi.LastModifyTime);
            switch (informationClass)
            {
                case FileInformationClass.FileBothDirectoryInformation:
                    return new FileBothDirectoryInformation() { CreationTime = created, LastAccessTime = modified, LastWriteTime = modified, ChangeTime = modified, EndOfFile = size, AllocationSize = size, FileAttributes = GetAttributes(cfi), ShortName = "", FileName = cfi.RecordName };
                case FileInformationClass.FileDirectoryInformation:
                    return new FileDirectoryInformation() { CreationTime = created, LastAccessTime = modified, LastWriteTime = modified, ChangeTime = modified, EndOfFile = size, AllocationSize = size, FileAttributes = GetAttributes(cfi), FileName = cfi.RecordName };
                case FileInformationClass.FileFullDirectoryInformation:
                    return new FileFullDirectoryInformation() { CreationTime = created, LastAccessTime = modified, LastWriteTime = modified, ChangeTime = modified, EndOfFile = size, AllocationSize = size, FileAttributes = GetAttributes(cfi), FileName = cfi.RecordName };
                case FileInformationClass.FileIdBothDirectoryInformation:
                    return new FileIdBothDirectoryInformation() { CreationTime = created, LastAccessTime = modified, LastWriteTime = modified, ChangeTime = modified, EndOfFile = size, AllocationSize = size, FileAttributes = GetAttributes(cfi), ShortName = "", FileName = cfi.RecordName };
                case FileInformationClass.FileIdFullDirectoryInformation:
                    return new FileIdFullDirectoryInformation() { CreationTime = created, LastAccessTime = modified, LastWriteTime = modified, ChangeTime = modified, EndOfFile = size, AllocationSize = size, FileAttributes = GetAttributes(cfi), FileName = cfi.RecordName };
                case FileInformationClass.FileNamesInformation:
                    return new FileNamesInformation() { FileName = cfi.RecordName };
            }
            return null;
        }

        //"*" or empty lists everything; "?" and "*" are the wildcards of a search pattern
        private static Regex WildcardToRegex(string pattern)
        {
            if (string.IsNullOrEmpty(pattern) || pattern == "*")
            {
                return null;
            }
            return new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
        }
    }
}
