using System;

using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;



namespace user
{
    /// <summary>
    /// Provides credentials compatible with the Google Authenticator application.
    /// </summary>
    public class GoogleAuthenticator
    {
        public static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// HMAC-SHA1 one-time code. A secret starting "##" is Base32 after the prefix; any other
        /// secret is used as ASCII bytes.
        /// </summary>
        public static string GeneratePassword(string secret, long iterationNumber, int digits = 6)
        {
            byte[] counter = BitConverter.GetBytes(iterationNumber);

            // The counter must be 8 big-endian bytes; counter 1 is 00 00 00 00 00 00 00 01.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(counter);

            byte[] key = null;
            if (secret.StartsWith("##"))
                key = Base32Encoding.ToBytes(secret.Substring(2));
            else
                key = Encoding.ASCII.GetBytes(secret);

            HMACSHA1 hmac = new HMACSHA1(key, false);

            byte[] hash = hmac.ComputeHash(counter);

            // The low 4 bits give offset 0 to 15. A SHA-1 hash is 20 bytes, so offset + 3 stays
            // within it.
            int offset = hash[hash.Length - 1] & 0xf;

            // Masking the top bit keeps the value a non-negative 31-bit number.
            int binary =
              ((hash[offset] & 0x7f) << 24)
              | ((hash[offset + 1] & 0xff) << 16)
              | ((hash[offset + 2] & 0xff) << 8)
              | (hash[offset + 3] & 0xff);

            // digits 6 gives modulus 1000000; 1234567890 becomes 567890.
            int password = binary % (int)Math.Pow(10, digits);

            // Pads with leading zeros; 4021 becomes "004021".
            string result = password.ToString(new string('0', digits));

            Trace.WriteLine(String.Concat("[GoogleAuthenticator]:", iterationNumber));
            return result;
        }

        public static string GetPassword(string secret)
        {
            // 30-second steps: 95 s after the epoch gives counter 3.
            long iterationNumber = (long)(DateTime.UtcNow - UNIX_EPOCH).TotalSeconds / 30;
            return GeneratePassword(secret, iterationNumber);
        }

        private static long GetCurrentCounter()
        {
            return (long)(DateTime.UtcNow - UNIX_EPOCH).TotalSeconds / 30;
        }

        /// <summary>
        /// Checks if the specified password is valid.
        /// </summary>
        /// <param name="secret">Your super-secret key.</param>
        /// <param name="password">The password to validate.</param>
        /// <param name="checkAdjacentIntervals">Specifies the window of intervals to check. The specified password
        /// is compared with the TOTP generated from <paramref name="checkAdjacentIntervals"/> before and also <paramref name="checkAdjacentIntervals"/>
        /// after the used interval.
        /// </param>
        public static bool IsValid(string secret, string password, int checkAdjacentIntervals = 1)
        {
            // The current interval is checked first, then ±1 up to ±checkAdjacentIntervals. Zero
            // or negative checks only the current interval.
            if (password == GetPassword(secret))
                return true;

            for (long counter = 1; counter <= checkAdjacentIntervals; counter++)
            {
                if (password == GeneratePassword(secret, GetCurrentCounter() + counter))
                    return true;

                if (password == GeneratePassword(secret, GetCurrentCounter() - counter))
                    return true;
            }

            return false;
        }
    }
}
