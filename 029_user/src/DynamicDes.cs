using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace user
{
    /// <summary>
    /// DES like Des, but keyed by the installation (AccessMgr) instead of a fixed key.
    /// </summary>
    public class DynamicDes
    {
        public static string Decrypt(string cryptedString)
        {
            if (string.IsNullOrEmpty(cryptedString))
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            using (ICryptoTransform dec = des.CreateDecryptor(AccessMgr.GetTicketBytes_Key(8), AccessMgr.GetTicketBytes_IV(8)))
            {
                byte[] data = Convert.FromBase64String(cryptedString);
                return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
