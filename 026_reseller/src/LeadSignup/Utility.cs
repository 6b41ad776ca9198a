/*
 * Encrypts and decrypts strings with AES, keyed by the SHA-256 hash of a key string, and holds a
 * set of fixed string constants. Encrypt writes a fresh IV followed by the ciphertext and returns
 * both as Base64. Decrypt reads that same layout back, so both calls must use the same key string.
 * Null or empty input to either method throws ArgumentNullException.
 */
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
		public static string Encrypt(string originalString, string key)
		{
			// Hashing yields a 32-byte key whatever the key string's length, so AES runs with a
			// 256-bit key.
			byte[] bytes = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(key));

			if (String.IsNullOrEmpty(originalString))
			{
				throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
			}
			String cryptedString = null;
			using (Aes cryptoProvider = Aes.Create())
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					// A new random IV for each value, sent in front of the ciphertext.
					memoryStream.Write(cryptoProvider.IV, 0, cryptoProvider.IV.Length);
					CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(bytes, cryptoProvider.IV), CryptoStreamMode.Write);
					using (StreamWriter writer = new StreamWriter(cryptoStream))
					{
						writer.Write(originalString);
						writer.Flush();
						// FlushFinalBlock writes the padded last block. For example, a 5-byte
						// string becomes 16 ciphertext bytes; with the 16-byte IV that is 32
						// bytes, or 44 Base64 characters.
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

		public static string Decrypt(string cryptedString, string key)
		{
			byte[] bytes = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(key));

			if (String.IsNullOrEmpty(cryptedString))
			{
				throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
			}

			using (Aes cryptoProvider = Aes.Create())
			{
				using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString)))
				{
					byte[] iv = new byte[cryptoProvider.IV.Length];
					// Reading the IV first leaves the stream positioned at the ciphertext for the
					// decryptor.
					memoryStream.Read(iv, 0, iv.Length);
					CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(bytes, iv), CryptoStreamMode.Read);
					using (StreamReader reader = new StreamReader(cryptoStream))
					{
						return reader.ReadToEnd();
					}
				}
			}
		}

		/// <summary>
		/// These are plain public string values, and nothing in this class reads them.
		/// </summary>
		public static string session_email_str = "signup_email";
		public static string session_pipedrive_dealid = "pipedrive_dealid";

		public static string partner_verify1 = "PartnerVerifyCode";
		public static string partner_verify2 = "PartnerVerifyPass";
		public static string partner_verify3 = "PartnerPipeDrive";
		public static string DEFAULT_SIGNUP_COMPANYID = "DEFAULT_SIGNUP_COMPANYID";
	}
}
