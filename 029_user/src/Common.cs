/*
 * Wraps a stream so that every byte read or written is XORed with a 4096-byte keystream derived
 * from a password or passed in as a ready-made seed. DAREHelper builds that seed once per password
 * and caches it, and its static methods do the XOR at a given keystream position.
 * DataAtRestEncryptor holds one seed and a running position that each call advances, so
 * consecutive calls continue the same keystream. DataAtRestStream sends every Read and Write of
 * the wrapped stream through one encryptor. Because XOR undoes itself, the same transform serves
 * for both directions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Data;
namespace user
{
    public class DAREHelper
    {
        /// <summary>
        /// KEY_SIZE and BLOCK_SIZE are in bits (32-byte key, 16-byte IV); SEED_SIZE is in bytes.
        /// </summary>
        public static int KEY_SIZE = 256;
        public static int BLOCK_SIZE = 128;
        public static int SEED_SIZE = 4096;

        /// <summary>
        /// Keyed by password and holds the seed arrays themselves, so every caller with the same
        /// password gets the same array object.
        /// </summary>
        public static Dictionary<string, byte[]> m_CachedSeed = new Dictionary<string, byte[]>();

        /// <summary>
        /// Get Base Seed,4K for encryption
        /// </summary>
        public static byte[] GetDARESeed(string Pwd)
        {
            // Holding the lock across both the lookup and the insert means concurrent callers with
            // one password compute the seed only once.
            lock (m_CachedSeed)
            {
                if (m_CachedSeed.ContainsKey(Pwd))
                {
                    return m_CachedSeed[Pwd];
                }

                byte[] seed = InternalGetDARESeed(Pwd);
                if (seed == null) return null;

                m_CachedSeed[Pwd] = seed;
                return seed;
            }
        }

        private static byte[] InternalGetDARESeed(string Pwd)
        {
            byte[] pwdByte = UTF8Encoding.UTF8.GetBytes(Pwd);

            //Init Key      
            AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
            aes.KeySize = KEY_SIZE;

            byte[] key = new byte[KEY_SIZE / 8];
            for (int i = 0; i < KEY_SIZE / 8; ++i)
            {
                // The key repeats the password's UTF-8 bytes, so "abc" gives a b c a b c … across
                // all 32 bytes.
                key[i] = pwdByte[i % pwdByte.Length];
            }

            aes.Key = key;

            //init iv     
            byte[] IV = new byte[BLOCK_SIZE / 8];

            for (int i = 0; i < BLOCK_SIZE / 8; ++i)
            {
                // The same repeating pattern is used again, so the IV equals the first 16 bytes of
                // the key.
                IV[i] = pwdByte[i % pwdByte.Length];
            }

            aes.IV = IV;

            //Init sample data to encrypt.
            byte[] plainByte = new byte[SEED_SIZE * 2];

            for (int i = 0; i < plainByte.Length; i++)
            {
                // The plaintext is the same pattern stretched to 8192 bytes, twice the seed
                // length.
                plainByte[i] = pwdByte[i % pwdByte.Length];
            }

            byte[] ret = new byte[SEED_SIZE];

            using (MemoryStream stream = new MemoryStream())
            {
                CryptoStream cryptoStream = new CryptoStream(stream,
                    aes.CreateEncryptor(),
                    CryptoStreamMode.Write);

                cryptoStream.Write(plainByte, 0, plainByte.Length);
                // 8192 is a multiple of the 16-byte block, so the final block adds a whole padding
                // block. GetBuffer returns the stream's internal array, which may be longer than
                // the data written; only the first SEED_SIZE ciphertext bytes are copied out.
                cryptoStream.FlushFinalBlock();

                for (int i = 0; i < SEED_SIZE; i++)
                {
                    ret[i] = stream.GetBuffer()[i];
                }
            }

            return ret;
        }


        /// <summary>
        /// Returns a new array and leaves Data unchanged. The seed index wraps around, so with
        /// offset 4095 the byte at i=1 uses Seed[0].
        /// </summary>
        public static byte[] Encrypt(byte[] Data, long offset, byte[] Seed)
        {
            byte[] ret = new byte[Data.Length];

            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = (byte)(Data[i] ^ Seed[(i + offset) % Seed.Length]);
            }

            return ret;
        }

        public static byte[] Decrypt(byte[] Data, long offset, byte[] Seed)
        {
            // XORing twice with the same seed bytes at the same offset restores the input, so
            // decryption reuses Encrypt.
            return Encrypt(Data, offset, Seed);
        }


        /// <summary>
        /// In place will overwrite the original buffer
        /// </summary>
        public static byte[] EncryptInplace(byte[] Data, int ByteOffset, int Len, long offset, byte[] Seed)
        {
            // Only Data[ByteOffset .. ByteOffset+Len) changes; the seed index counts from the
            // start of that slice plus offset, not from ByteOffset.
            for (int i = 0; i < Len; i++)
            {
                Data[i + ByteOffset] = (byte)(Data[i + ByteOffset] ^ Seed[(i + offset) % Seed.Length]);
            }

            return Data;
        }

        public static byte[] DecryptInplace(byte[] Data, int ByteOffset, int Len, long offset, byte[] Seed)
        {
            for (int i = 0; i < Len; i++)
            {
                Data[i + ByteOffset] = (byte)(Data[i + ByteOffset] ^ Seed[(i + offset) % Seed.Length]);
            }

            return Data;
        }
    }

    public class DataAtRestEncryptor
    {
        #region Member variable

        private byte[] m_Seed = null;

        /// <summary>
        /// Keystream position of the next byte; each transform call advances it by the number of
        /// bytes processed.
        /// </summary>
        private long m_Offset = 0;
        public long Offset
        {
            get { return m_Offset; }
            set { m_Offset = value; }
        }

        #endregion

        #region Constructor
        public DataAtRestEncryptor(string Pwd)
        {
            // The seed may be the cached array shared with other instances.
            m_Seed = DAREHelper.GetDARESeed(Pwd);
        }

        public DataAtRestEncryptor(byte[] Seed)
        {
            m_Seed = Seed;
        }
        #endregion

        #region Encryption/Decryption

        public byte[] Encrypt(byte[] Data)
        {
            // Without a seed the call returns null and the offset stays where it was.
            if (m_Seed == null) return null;

            byte[] ret = DAREHelper.Encrypt(Data, m_Offset, m_Seed);
            // Advancing here makes chunked calls match one big call: 10 bytes then 5 bytes give
            // the same output as 15 bytes at once.
            if (ret != null) m_Offset += Data.Length;

            return ret;
        }

        public byte[] Decrypt(byte[] Data)
        {
            if (m_Seed == null) return null;

            byte[] ret = DAREHelper.Decrypt(Data, m_Offset, m_Seed);
            if (ret != null) m_Offset += Data.Length;

            return ret;
        }

        public byte[] EncryptInplace(byte[] Data, int ByteOffset, int Len)
        {
            if (m_Seed == null) return null;

            byte[] ret = DAREHelper.EncryptInplace(Data, ByteOffset, Len, m_Offset, m_Seed);
            // The in-place variants advance by Len, not by the array length.
            if (ret != null) m_Offset += Len;

            return ret;
        }

        public byte[] DecryptInplace(byte[] Data, int ByteOffset, int Len)
        {
            if (m_Seed == null) return null;

            byte[] ret = DAREHelper.DecryptInplace(Data, ByteOffset, Len, m_Offset, m_Seed);
            if (ret != null) m_Offset += Len;

            return ret;
        }

        #endregion
    }

    public class DataAtRestStream : Stream
    {
        #region Member variable
        private DataAtRestEncryptor m_DAREEncryptor;//Handle data carefully when stream offset is not zero
        private Stream m_Stream;
        public GladFilterStack m_FilterStack = null;
        #endregion

        #region Constructor

        /// <summary>
        /// Both constructors start the keystream at position 0; call SetOffset if the wrapped data
        /// starts elsewhere.
        /// </summary>
        public DataAtRestStream(string Pwd, Stream OriginalStream)
        {
            m_DAREEncryptor = new DataAtRestEncryptor(Pwd);

            m_Stream = OriginalStream;
        }

        public DataAtRestStream(byte[] Seed, Stream OriginalStream)
        {
            m_DAREEncryptor = new DataAtRestEncryptor(Seed);

            m_Stream = OriginalStream;
        }

        #endregion

        #region Overloaded Function
        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// The keystream position follows only the bytes that have passed through, so repositioning
        /// goes through SetOffset, not Seek.
        /// </summary>
        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// Does nothing, and does not flush the wrapped stream either.
        /// </summary>
        public override void Flush()
        {

        }

        public override long Length
        {
            // The XOR keeps sizes equal, so the wrapped stream's length is reported unchanged.
            get { return m_Stream.Length; }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        #endregion

        public void SetOffset(long offset)
        {
            // For example, when the wrapped stream starts at byte 1000 of the protected data,
            // SetOffset(1000) makes the first byte use Seed[1000 % 4096].
            m_DAREEncryptor.Offset = offset;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {

            int rlen = m_Stream.Read(buffer, offset, count);
            // At end of stream, 0 is returned without moving the keystream position.
            if (rlen == 0) return rlen;

            // The filter stack receives the bytes as read from the wrapped stream, before the XOR
            // is applied.
            if (m_FilterStack != null)
            {
                Trace.WriteLine("[Filter] DataAtRestStream: OnData:" + rlen);
                m_FilterStack.OnData(buffer, offset, rlen);
            }

            Trace.WriteLine("[DareStream][Read]" + offset + "," + count + "," + rlen);

            //Encrypt in place as DAREEncryptor has offset.
            if (m_DAREEncryptor.EncryptInplace(buffer, offset, rlen) == null)
                throw new Exception("Failed to encrypt data");

            // The buffer now holds transformed bytes, and the position has advanced by rlen, so
            // the next Read continues the keystream.
            return rlen;

        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Trace.WriteLine("[DareStream][write]" + offset + "," + count);

            //Encrypt a copy, so the caller's buffer keeps its plain data; DAREEncryptor has offset.
            byte[] data = new byte[count];
            Buffer.BlockCopy(buffer, offset, data, 0, count);
            if (m_DAREEncryptor.EncryptInplace(data, 0, count) == null)
                throw new Exception("Failed to encrypt data");

            // Exactly count transformed bytes are written, and the keystream position moves on by
            // count.
            m_Stream.Write(data, 0, count);
        }

    }
}
