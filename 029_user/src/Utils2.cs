using System;
using System.Security.Cryptography;

namespace user
{
    public class Utils2
    {
        /// <summary>
        /// Random token for activation and password links: 32 hex digits from a secure generator.
        /// </summary>
        public static string GenerateToken()
        {
            byte[] rnd = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rnd);
            }
            return new Guid(rnd).ToString("N");
        }
    }
}
