/*
 * Encrypts and decrypts strings and per-user settings with AES, using one key and IV pair fetched
 * from AccessMgr on first use and cached in a static provider. String values are encoded as UTF-8
 * and returned as Base64 ciphertext. The Compatible pair puts a "^^^" prefix on that ciphertext
 * and wraps it in AccessTicket's own encryption. A stored value whose unwrapped text lacks the
 * prefix is returned as a basic result. Reading a setting through
 * GetSingleUserEncryptedSettingAndDecrypt rewrites a basic value in the wrapped form, so each
 * setting moves to the advanced form the first time it is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Data.Common;

using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.IO;

using user;
            
namespace userlib.Authentication
{
    public class GladEncryptor
    {
        private const int KEY_SIZE = 256; // 128*2
        private const int BLOCK_SIZE = 128; // 128

        static AesCryptoServiceProvider AesProvider = null;

        /// <summary>
        /// Builds the provider once and reuses it afterwards. Every encrypt and decrypt call
        /// therefore uses the same key and IV, which is what lets values written earlier decrypt
        /// later.
        /// </summary>
        static AesCryptoServiceProvider GetAESProvider()
        {
            if (AesProvider != null) return AesProvider;

            var aesProvider = new AesCryptoServiceProvider();
            // A 256-bit key is 32 bytes, which matches the GetTicketBytes_Key(32) request. The
            // 16-byte IV matches AES's 128-bit block.
            aesProvider.KeySize = KEY_SIZE; // 128*2

            // Important note - because CBC mode is used, encryption and decryption must share the same Key and IV
            var key = AccessMgr.GetTicketBytes_Key(32);
            aesProvider.Key = key;

            var iv = AccessMgr.GetTicketBytes_IV(16);
            aesProvider.IV = iv;

            AesProvider = aesProvider;

            return aesProvider;
        }


        public static byte[] AdvancedEncrypt(byte[] plain_bytes)
        {
            Trace.WriteLine("[GladEncryptor][encrypt]enhanced");

            byte[] encrypted = null;

            var aesProvider = GetAESProvider();

            using (var memoryStream = new MemoryStream())
            using (var cryptoStream = new CryptoStream(memoryStream, aesProvider.CreateEncryptor(), CryptoStreamMode.Write))
            {
                // FlushFinalBlock writes the padded last block. For example, 5 plaintext bytes
                // become 16 ciphertext bytes, and 16 plaintext bytes become 32.
                cryptoStream.Write(plain_bytes, 0, plain_bytes.Length);
                cryptoStream.FlushFinalBlock();

                encrypted = new byte[memoryStream.Length];
                // GetBuffer can be longer than the data written, so only the first Length bytes
                // are copied.
                for (int i = 0; i < memoryStream.Length; i++)
                {
                    encrypted[i] = memoryStream.GetBuffer()[i];
                }
            }
            return encrypted;
        }

        public static byte[] AdvancedDecrypt(byte[] enc_bytes)
        {
            Trace.WriteLine("[GladEncryptor][decrypt]enhanced");

            var tmp = new List<byte>();
            byte[] decrypted = null;

            var aesProvider = GetAESProvider();

            using (var memoryStream = new MemoryStream(enc_bytes))
            using (var cryptoStream = new CryptoStream(memoryStream, aesProvider.CreateDecryptor(), CryptoStreamMode.Read))
            {
                int b;
                // Reads until the decryptor reports end of stream, after it has stripped the
                // padding. A wrong key or corrupted input makes the read throw, and that exception
                // is not caught here.
                while ((b = cryptoStream.ReadByte()) != -1)
                {
                    tmp.Add((byte)b);
                }

                decrypted = new byte[tmp.Count];
                for (int i = 0; i < tmp.Count; i++)
                {
                    decrypted[i] = tmp[i];
                }
            }
            return decrypted;
        }

        public static string AdvancedDecrypt(string cryptedString)
        {
            Trace.WriteLine(string.Format("[GladEncryptor][AdvancedDecrypt]{0}", cryptedString));

            if (string.IsNullOrEmpty(cryptedString))
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");

            var aesProvider = GetAESProvider();
            
            // Invalid Base64 throws FormatException before any decryption starts. Null or empty
            // input is rejected above.
            using (var memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString)))
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aesProvider.CreateDecryptor(), CryptoStreamMode.Read))
            using (StreamReader srDecrypt = new StreamReader(cryptoStream))
            {
                String returnString = srDecrypt.ReadToEnd();
                Trace.WriteLine(string.Format("[GladEncryptor][AdvancedDecrypt]{0} ==> done", cryptedString));
                return returnString;
            }
        }

        public static string AdvacnedEncrypt(string originalString)
        {
            Trace.WriteLine("[GladEncryptor][AdvacnedEncrypt]");

            if (string.IsNullOrEmpty(originalString))
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            
            String returnString = null;

            var aesProvider = GetAESProvider();

           using (var memoryStream= new MemoryStream())
            using (var cryptoStream = new CryptoStream(memoryStream, aesProvider.CreateEncryptor(), CryptoStreamMode.Write))
            using (StreamWriter swEncrypt = new StreamWriter(cryptoStream))
            {
                swEncrypt.Write(originalString);
                // The writer must be flushed before FlushFinalBlock so that every encoded
                // character reaches the crypto stream. The memory stream holds the complete
                // ciphertext only after the final block is written.
                swEncrypt.Flush();
                cryptoStream.FlushFinalBlock();
                swEncrypt.Flush();

                returnString = Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
            }
            
            Trace.WriteLine(string.Format("[GladEncryptor][AdvacnedEncrypt] ==> {0}", returnString));

            return returnString;
        }

        public static GladDecryptResult CompatibledDecrypt(string cryptedString)
        {
            Trace.WriteLine(string.Format("[GladEncryptor][CompatibledDecrypt]{0}", cryptedString));

            if (string.IsNullOrEmpty(cryptedString))
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");

            // The outer AccessTicket layer is always removed first. A null or empty result from it
            // is reported as a failed decryption.
            var old_value = AccessTicket.Decrypt(cryptedString, 0);
            if (string.IsNullOrEmpty(old_value))
            {
                Trace.WriteLine(string.Format("[GladEncryptor][CompatibledDecrypt][failed]{0}", cryptedString));

                return null;
            }
            else
            {
                // Values that lack the "^^^" marker are returned as they are, tagged basic. Their
                // caller uses that tag to decide whether to rewrite them.
                if (!old_value.StartsWith("^^^"))
                {
                    Trace.WriteLine(string.Format("[GladEncryptor][CompatibledDecrypt][Legacy]{0}", cryptedString));
                    // it is still the old way, and already handled by the old decryption
                    return new GladDecryptResult { ResultType = GladDecryptResultType.basic, Result = old_value };
                }
                else
                {
                    // It is the new way

                    var decrypted = AdvancedDecrypt(old_value.Substring(3));
                    if (string.IsNullOrEmpty(decrypted))
                    {
                        Trace.WriteLine(string.Format("[GladEncryptor][CompatibledDecrypt][new][failed]{0}", cryptedString));
                        return null;
                    }
                    Trace.WriteLine(string.Format("[GladEncryptor][CompatibledDecrypt][new]{0}", cryptedString));
                    return new GladDecryptResult { ResultType = GladDecryptResultType.advanced, Result = decrypted };
                }
            }
        }

        public static string CompatibleEncrypt(string originalString)
        {
            Trace.WriteLine("[GladEncryptor][CompatibleEncrypt]");

            if (string.IsNullOrEmpty(originalString))
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");

            // Inverse of CompatibledDecrypt. For example, "abc" becomes Base64 ciphertext B, then
            // "^^^B", and that string is passed to AccessTicket.Encrypt with 0. Empty input throws
            // instead of being stored.
            var new_v = AdvacnedEncrypt(originalString);
            return AccessTicket.Encrypt(string.Format("^^^{0}", new_v), 0);
        }

        /// <summary>
        /// Returns plaintext, or null when the setting is missing or cannot be decrypted.
        /// </summary>
        public static string GetSingleUserEncryptedSettingAndDecrypt(Guid UserId, string name, string tag)
        {
            Trace.WriteLine(string.Format("[GladEncryptor][Get]{0},{1}", name, tag));

            var v = ClusterSettings.GetSingleUserSetting(UserId, name, tag);
            if (string.IsNullOrEmpty(v))
            {
                Trace.WriteLine(string.Format("[GladEncryptor][Get][null]{0},{1}", name, tag));
                return null;
            }

            var descrptedObj = CompatibledDecrypt(v);
            if (descrptedObj == null)
            {
                Trace.WriteLine(string.Format("[GladEncryptor][Get]{0},{1}, failed to descrypt", name, tag));
                return null;
            }
            else
            {
                if (descrptedObj.ResultType== GladDecryptResultType.advanced)
                {
                    // it is the new type, no need to upgrade
                    Trace.WriteLine(string.Format("[GladEncryptor][Get]{0},{1}, advanced result", name, tag));
                    return descrptedObj.Result;
                }
                else
                {
                   Trace.WriteLine(string.Format("[GladEncryptor][Get]{0},{1}, basic", name, tag));
                    // we need to upgrade it
                    AddOrUpdateSingleUserEncryptedSetting(UserId, name, descrptedObj.Result, tag);
                    return descrptedObj.Result;
                }
            }
        }
        
        /// <summary>
        /// Returns the setting encrypted with AccessTicket mode 1 rather than as plaintext. A null
        /// or empty result is passed through unchanged.
        /// </summary>
        public static string GetSingleUserEncryptedSetting(Guid UserId, string name, string tag)
        {
            var s= GetSingleUserEncryptedSettingAndDecrypt(UserId, name, tag);
            if (string.IsNullOrEmpty(s))
                return s;
            return AccessTicket.Encrypt(s, 1);
        }


        public static void AddOrUpdateSingleUserEncryptedSetting(Guid UserId, string name, string v, string tag)
        {
            Trace.WriteLine(string.Format("[GladEncryptor][Add]{0},{1}", name, tag));

            // CompatibleEncrypt throws on a null or empty v, so an empty value can't be stored
            // through this method.
            ClusterSettings.AddOrUpdateUserSetting(UserId, name, CompatibleEncrypt(v), tag);
        }
    }

    /// <summary>
    /// Carries the decrypted text plus which path produced it. The getter above relies on that to
    /// decide whether to upgrade the stored value.
    /// </summary>
    public class GladDecryptResult
    {
        public GladDecryptResultType ResultType { get; set; }

        public string Result { get; set; }
    }
}
