using System;
using System.Security.Cryptography;

namespace user
{
    /// <summary>
    /// SHA-1 of a file's content, the hash the GIT storage keys content by. Unlike the framework's
    /// SHA1 its running state can be saved with GetString and taken up again with GITHash(string),
    /// so an upload made of chunks in separate requests is hashed across them.
    /// </summary>
    public class GITHash : HashAlgorithm
    {
        uint[] m_H = new uint[5];
        byte[] m_Block = new byte[64];
        int m_BlockLen = 0;
        long m_Length = 0;

        public GITHash()
        {
            HashSizeValue = 160;
            Initialize();
        }

        /// <summary>
        /// Takes up a state saved by GetString.
        /// </summary>
        public GITHash(string state) : this()
        {
            string[] parts = state.Split(',');
            for (int i = 0; i < 5; i++)
                m_H[i] = uint.Parse(parts[i]);
            m_Length = long.Parse(parts[5]);
            byte[] pending = Convert.FromBase64String(parts[6]);
            Buffer.BlockCopy(pending, 0, m_Block, 0, pending.Length);
            m_BlockLen = pending.Length;
        }

        public string GetString()
        {
            byte[] pending = new byte[m_BlockLen];
            Buffer.BlockCopy(m_Block, 0, pending, 0, m_BlockLen);
            return string.Join(",", m_H[0], m_H[1], m_H[2], m_H[3], m_H[4], m_Length, Convert.ToBase64String(pending));
        }

        public override void Initialize()
        {
            m_H[0] = 0x67452301; m_H[1] = 0xEFCDAB89; m_H[2] = 0x98BADCFE; m_H[3] = 0x10325476; m_H[4] = 0xC3D2E1F0;
            m_BlockLen = 0;
            m_Length = 0;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            m_Length += cbSize;
            while (cbSize > 0)
            {
                int n = Math.Min(64 - m_BlockLen, cbSize);
                Buffer.BlockCopy(array, ibStart, m_Block, m_BlockLen, n);
                m_BlockLen += n;
                ibStart += n;
                cbSize -= n;
                if (m_BlockLen == 64)
                {
                    Compress(m_Block);
                    m_BlockLen = 0;
                }
            }
        }

        protected override byte[] HashFinal()
        {
            long bits = m_Length * 8;
            byte[] pad = new byte[(m_BlockLen < 56 ? 56 : 120) - m_BlockLen + 8];
            pad[0] = 0x80;
            for (int i = 0; i < 8; i++)
                pad[pad.Length - 1 - i] = (byte)(bits >> (8 * i));
            HashCore(pad, 0, pad.Length);
            byte[] result = new byte[20];
            for (int i = 0; i < 5; i++)
            {
                result[i * 4] = (byte)(m_H[i] >> 24);
                result[i * 4 + 1] = (byte)(m_H[i] >> 16);
                result[i * 4 + 2] = (byte)(m_H[i] >> 8);
                result[i * 4 + 3] = (byte)m_H[i];
            }
            return result;
        }

        void Compress(byte[] block)
        {
            uint[] w = new uint[80];
            for (int i = 0; i < 16; i++)
                w[i] = (uint)(block[i * 4] << 24 | block[i * 4 + 1] << 16 | block[i * 4 + 2] << 8 | block[i * 4 + 3]);
            for (int i = 16; i < 80; i++)
                w[i] = Rol(w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16], 1);
            uint a = m_H[0], b = m_H[1], c = m_H[2], d = m_H[3], e = m_H[4];
            for (int i = 0; i < 80; i++)
            {
                uint f, k;
                if (i < 20) { f = (b & c) | (~b & d); k = 0x5A827999; }
                else if (i < 40) { f = b ^ c ^ d; k = 0x6ED9EBA1; }
                else if (i < 60) { f = (b & c) | (b & d) | (c & d); k = 0x8F1BBCDC; }
                else { f = b ^ c ^ d; k = 0xCA62C1D6; }
                uint t = Rol(a, 5) + f + e + k + w[i];
                e = d; d = c; c = Rol(b, 30); b = a; a = t;
            }
            m_H[0] += a; m_H[1] += b; m_H[2] += c; m_H[3] += d; m_H[4] += e;
        }

        static uint Rol(uint x, int n)
        {
            return (x << n) | (x >> (32 - n));
        }
    }
}
