/*
 * Holds one entry's path, size, CRC-32 bytes, offset and timestamp in public fields that the
 * constructor sets.
 */
namespace VelteZo
{
    using System;
    using user;

    public class ZipFileItem
    {
        public string m_Path;
        public long m_Size;
        public byte[] m_CRC32;

        public long m_Offset;
        /// <summary>
        /// The only constructor always replaces this DateTime.Now default with dt.
        /// </summary>
        public DateTime m_dt = DateTime.Now;

        public ZipFileItem(string Path, long Size, byte[] Crc32, long Offset, DateTime dt)
        {
            m_Path = Path;
            m_Size = Size;
            m_CRC32 = Crc32;
            m_Offset = Offset;
            m_dt = dt;
        }
    }
}
