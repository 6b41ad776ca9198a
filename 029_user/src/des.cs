/*
 * Encrypts strings with DES into base64 text and decrypts such text back, using one fixed 8-byte
 * ASCII value as both key and IV. Encrypt writes the text as UTF-8 through a CryptoStream into
 * memory, and Decrypt reverses those steps, so only strings produced by Encrypt decrypt cleanly.
 */
namespace user
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public class Des
    {
        /// <summary>
        /// DES needs exactly 8 bytes for both key and IV, so this string must stay 8 ASCII
        /// characters.
        /// </summary>
        private static byte[] bytes = Encoding.ASCII.GetBytes("CHANGEME");

        public static string Encrypt(string originalString)
        {
            if (string.IsNullOrEmpty(originalString))
            {
                // Empty input is rejected too; the message text is passed as the parameter-name
                // argument.
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            }
            string str = null;
            using (System.Security.Cryptography.DESCryptoServiceProvider cryptoProvider = new System.Security.Cryptography.DESCryptoServiceProvider())
            {
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {

                    using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(bytes, bytes), CryptoStreamMode.Write))
                    {
                        using (System.IO.StreamWriter writer = new System.IO.StreamWriter(cryptoStream))
                        {
                            writer.Write(originalString);
                            writer.Flush();
                            // FlushFinalBlock pads the data up to a whole 8-byte block: a 5-byte
                            // input becomes 8 bytes of ciphertext and then 12 base64 characters.
                            cryptoStream.FlushFinalBlock();
                            writer.Flush();
                            // GetBuffer returns the stream's whole backing array, which can be
                            // longer than the data written, so the count is limited to Length.
                            str = Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                        }
                    }
                }
            }
            return str;
        }

        public static string Decrypt(string cryptedString)
        {
            if (string.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
            }
            using (System.Security.Cryptography.DESCryptoServiceProvider cryptoProvider = new System.Security.Cryptography.DESCryptoServiceProvider())
            {
                // Text that is not valid base64 throws FormatException here, before any decryption
                // starts.
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(Convert.FromBase64String(cryptedString)))
                {

                    // Not in a using block of its own; disposing the reader closes it. A wrong key
                    // or bad padding throws CryptographicException while the reader reads.
                    System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(bytes, bytes), CryptoStreamMode.Read);
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(cryptoStream))
                    {
                        return reader.ReadToEnd();
                    }

                }
            }
        }
    }
}
