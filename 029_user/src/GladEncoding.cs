/*
 * Converts text to and from Base64, writing '+' as '|' and '/' as ':' while keeping the '='
 * padding.
 */
using System;
using System.Text;

namespace user
{
    public class GladEncoding
    {
        //some device does not like +,/

        public static string ToBase64(string s)
        {
            string br = Convert.ToBase64String(Encoding.UTF8.GetBytes(s), Base64FormattingOptions.None);
            return br.Replace("+", "|").Replace("/", ":");
        }

        public static string FromBase64(string s)
        {
            // Undoes that substitution before decoding. Input that is not valid Base64 makes
            // Convert.FromBase64String throw.
            s = s.Replace("|", "+").Replace(":", "/");
            
            byte[] Bytes = Convert.FromBase64String(s);
            return Encoding.UTF8.GetString(Bytes);;
        }
    }
}
