// Stand-in for the native GladCtrl32.dll / GladCtrl64.dll (GenerateSecKey, GenerateSecKey1), which are
// not in this repository and cannot load on Linux. It gives each installation its own random key
// material, kept in a file beside the user's application data; it knows no key of the original
// library and makes no licence key.
using System;
using System.IO;
using System.Security.Cryptography;

namespace GladCtrl
{
    public static class NativeMethods
    {
        static readonly object m_Lock = new object();

        /// <summary>
        /// Fills lpBuffer with bufferlen bytes of this installation's first system key. lpPathName
        /// (the callers pass the current time) does not change the key.
        /// </summary>
        public static bool GenerateSecKey(string lpPathName, byte[] lpBuffer, uint bufferlen)
        {
            return Fill("seckey", lpBuffer, bufferlen);
        }

        public static bool GenerateSecKey1(string lpPathName, byte[] lpBuffer, uint bufferlen)
        {
            return Fill("seckey1", lpBuffer, bufferlen);
        }

        static bool Fill(string name, byte[] buffer, uint len)
        {
            if (buffer == null || buffer.Length < len)
                return false;
            try
            {
                byte[] key = Load(name, (int)len);
                Array.Copy(key, buffer, (int)len);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The key grows to the longest length asked for; the bytes handed out before stay the same.
        static byte[] Load(string name, int len)
        {
            lock (m_Lock)
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GladCtrl");
                string file = Path.Combine(dir, name);
                byte[] key = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                if (key.Length >= len)
                    return key;

                byte[] more = new byte[len];
                Array.Copy(key, more, key.Length);
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    byte[] fresh = new byte[len - key.Length];
                    rng.GetBytes(fresh);
                    Array.Copy(fresh, 0, more, key.Length, fresh.Length);
                }
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(file, more);
                return more;
            }
        }
    }
}
