using System;

namespace user
{
    /// <summary>
    /// The CRC-32 of zip files (polynomial 0xEDB88320), fed in pieces.
    /// </summary>
    public class CRC32
    {
        static readonly uint[] m_Table = MakeTable();
        uint m_Crc = 0xFFFFFFFF;

        static uint[] MakeTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        public void AddBytes(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
                m_Crc = m_Table[(m_Crc ^ buffer[i]) & 0xFF] ^ (m_Crc >> 8);
        }

        /// <summary>
        /// The four bytes in the order a zip header stores them (little-endian).
        /// </summary>
        public byte[] HashFinal()
        {
            uint crc = m_Crc ^ 0xFFFFFFFF;
            return new byte[] { (byte)crc, (byte)(crc >> 8), (byte)(crc >> 16), (byte)(crc >> 24) };
        }
    }
}
