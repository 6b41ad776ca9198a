using System;

namespace TorleTor
{
    /// <summary>
    /// What a cloud monitor scan found in one tenant's or one user's storage: item counts and
    /// bytes of the live files, their latest and older versions, the deleted versions and the
    /// large-file chunks.
    /// </summary>
    public class StorageCounter
    {
        public long m_FileCount = 0;
        public long m_FolderCount = 0;
        public long m_Size = 0;
        public long m_TopVerCount = 0;
        public long m_TopVerSize = 0;
        public long m_OldVerCount = 0;
        public long m_OldVerSize = 0;
        public long m_DeletedVerCount = 0;
        public long m_DeletedVerSize = 0;
        public long m_LargeFileCount = 0;
        public long m_LargeFileSize = 0;

        public void Count(string Name, bool IsFolder, long Size)
        {
            if (IsFolder)
            {
                m_FolderCount++;
                return;
            }
            m_FileCount++;
            m_Size += Size;
        }

        public void CountTopVer(string Name, long Size)
        {
            m_TopVerCount++;
            m_TopVerSize += Size;
        }

        public void CountOldVer(string Name, long Size)
        {
            m_OldVerCount++;
            m_OldVerSize += Size;
        }

        public void CountDeletedVer(string Name, long Size)
        {
            m_DeletedVerCount++;
            m_DeletedVerSize += Size;
        }

        public void CountLargeFile(string Name, long Size)
        {
            m_LargeFileCount++;
            m_LargeFileSize += Size;
        }

        public override string ToString()
        {
            return "files:" + m_FileCount + "/" + m_Size + ", folders:" + m_FolderCount + ", latest versions:" + m_TopVerCount + "/" + m_TopVerSize +
                ", old versions:" + m_OldVerCount + "/" + m_OldVerSize + ", deleted versions:" + m_DeletedVerCount + "/" + m_DeletedVerSize +
                ", large files:" + m_LargeFileCount + "/" + m_LargeFileSize;
        }
    }
}
