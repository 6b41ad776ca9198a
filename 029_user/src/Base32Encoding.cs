using System;

namespace user
{
    public class Base32Encoding
    {
        /// <summary>
        /// Decodes RFC 4648 Base32 (A-Z, 2-7; case, spaces and '=' padding ignored), as authenticator
        /// secrets are written.
        /// </summary>
        public static byte[] ToBytes(string input)
        {
            const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            string s = input.ToUpperInvariant().Replace(" ", "").TrimEnd('=');
            byte[] result = new byte[s.Length * 5 / 8];
            int buffer = 0, bits = 0, pos = 0;
            foreach (char c in s)
            {
                int v = Alphabet.IndexOf(c);
                if (v < 0)
                    throw new ArgumentException("Invalid Base32 character: " + c);
                buffer = (buffer << 5) | v;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    result[pos++] = (byte)(buffer >> bits);
                }
            }
            return result;
        }
    }
}
