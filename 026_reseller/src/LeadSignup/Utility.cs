using System;
using System.Web;
using System.Security.Cryptography;
using System.Text;
using WelreTor;

using System.IO;
using user;

using System.Web.UI;
using System.Net.Mail;

namespace LeadSignup
{
	public class Utility
	{
		/// <summary>
		/// The key is padded with a fixed suffix and cut to 8 ASCII bytes, the DES key size. For
		/// example, key "abc" becomes "abcgoodl". The same bytes serve as key and IV, so Decrypt
		/// must derive them identically. Empty input throws.
		/// </summary>
		public static string Encrypt(string originalString, string key)
		{
			key += "goodluck";
			key = key.Substring(0, 8);
			byte[] bytes = Encoding.ASCII.GetBytes(key);

			if (String.IsNullOrEmpty(originalString))
			{
				throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
			}
			String cryptedString = null;
			using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(bytes, bytes), CryptoStreamMode.Write);
					using (StreamWriter writer = new StreamWriter(cryptoStream))
					{
						writer.Write(originalString);
						writer.Flush();
						// FlushFinalBlock writes the padded last block before the buffer is read.
						// Without it the output is cut short.
						cryptoStream.FlushFinalBlock();
						writer.Flush();
						// GetBuffer can be longer than the data written, so only Length bytes are
						// encoded.
						cryptedString = Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
					}
				}
			}

			return cryptedString;
		}

		/// <summary>
		/// Must derive the key exactly as Encrypt does. Non-Base64 input throws FormatException,
		/// and a wrong key usually throws CryptographicException.
		/// </summary>
		public static string Decrypt(string cryptedString, string key)
		{
			key += "goodluck";
			key = key.Substring(0, 8);
			byte[] bytes = Encoding.ASCII.GetBytes(key);

			if (String.IsNullOrEmpty(cryptedString))
			{
				throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
			}

			using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
			{
				using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString)))
				{
					CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(bytes, bytes), CryptoStreamMode.Read);
					using (StreamReader reader = new StreamReader(cryptoStream))
					{
						return reader.ReadToEnd();
					}
				}
			}
		}

		/// <summary>
		/// Session and setting names are shared across pages. Renaming one strands values written
		/// under the old name.
		/// </summary>
		public static string session_email_str = "signup_email";
		public static string session_pipedrive_dealid = "pipedrive_dealid";

		public static string partner_verify1 = "PartnerVerifyCode";
		public static string partner_verify2 = "PartnerVerifyPass";
		public static string partner_verify3 = "PartnerPipeDrive";
		public static string DEFAULT_SIGNUP_COMPANYID = "DEFAULT_SIGNUP_COMPANYID";
	}
}
