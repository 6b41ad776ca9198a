using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace user
{
    public enum EncryptOption
    {
        None = 0,
        IncludeTrailingNull = 1,
    }

    public enum PasswordCryptStrength
    {
        Strength_128Bit = 1,
    }

    /// <summary>
    /// Lifetimes in minutes for Encrypt(s, int).
    /// </summary>
    public enum ACCESS_TICKET_TIMEOUT
    {
        SIXTY_MIN = 60,
    }

    /// <summary>
    /// Encrypted tickets: AES-256-CBC under the installation's ticket key (AccessMgr) plus a
    /// 16-byte HMAC, in Base64. The same text gives the same ticket, so encrypted names can be looked
    /// up. A ticket that was changed, or has run out, decrypts to "".
    /// The int option of Encrypt is a lifetime: 0 and 1 never run out (stored values use them),
    /// larger values are minutes. Decrypt reads any ticket whatever option it is given.
    /// </summary>
    public class AccessTicket
    {
        public enum EncodingFormat
        {
            Base64 = 1,
        }

        /// <summary>
        /// The value is the ticket's lifetime in minutes.
        /// </summary>
        public enum AccessTicketType
        {
            ShareTicket = 720,
        }

        const char ExpiryMark = '\u0002';
        const string IdentityMark = "GID";
        const string SystemMark = "GSYS";
        const string PeerShareMark = "GPS";
        static readonly TimeSpan SystemTokenLife = TimeSpan.FromHours(12);
        static readonly TimeSpan PeerShareLife = TimeSpan.FromDays(30);

        public static string Encrypt(string s, int option)
        {
            if (option > 1)
                s = ExpiryMark + DateTime.UtcNow.AddMinutes(option).Ticks.ToString() + ExpiryMark + s;
            byte[] plain = Encoding.UTF8.GetBytes(s);
            byte[] cipher;
            using (Aes aes = CreateAes())
            using (ICryptoTransform enc = aes.CreateEncryptor())
            {
                cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
            }
            byte[] mac = Mac(cipher);
            byte[] all = new byte[cipher.Length + mac.Length];
            Buffer.BlockCopy(cipher, 0, all, 0, cipher.Length);
            Buffer.BlockCopy(mac, 0, all, cipher.Length, mac.Length);
            return Convert.ToBase64String(all);
        }

        public static string Encrypt(string s, EncryptOption option)
        {
            if (option == EncryptOption.IncludeTrailingNull)
                s += "\0";
            return Encrypt(s, 1);
        }

        public static string Encrypt(string s, EncodingFormat format)
        {
            return Encrypt(s, 1);
        }

        public static string Encrypt(string s, AccessTicketType type)
        {
            return Encrypt(s, (int)type);
        }

        public static string Decrypt(string s, int option)
        {
            try
            {
                byte[] all = Convert.FromBase64String(s);
                if (all.Length <= 16)
                    return "";
                byte[] cipher = new byte[all.Length - 16];
                Buffer.BlockCopy(all, 0, cipher, 0, cipher.Length);
                byte[] mac = Mac(cipher);
                int diff = 0;
                for (int i = 0; i < 16; i++)
                    diff |= mac[i] ^ all[cipher.Length + i];
                if (diff != 0)
                {
                    Trace.WriteLine("[AccessTicket]Decrypt, bad ticket");
                    return "";
                }
                string text;
                using (Aes aes = CreateAes())
                using (ICryptoTransform dec = aes.CreateDecryptor())
                {
                    text = Encoding.UTF8.GetString(dec.TransformFinalBlock(cipher, 0, cipher.Length));
                }
                if (text.Length > 0 && text[0] == ExpiryMark)
                {
                    int end = text.IndexOf(ExpiryMark, 1);
                    long expires = long.Parse(text.Substring(1, end - 1));
                    if (DateTime.UtcNow.Ticks > expires)
                    {
                        Trace.WriteLine("[AccessTicket]Decrypt, ticket expired");
                        return "";
                    }
                    text = text.Substring(end + 1);
                }
                return text;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[AccessTicket]Decrypt, excep:" + e.Message);
                return "";
            }
        }

        public static string Decrypt(string s, EncodingFormat format)
        {
            return Decrypt(s, 1);
        }

        public static string Decrypt(string s, PasswordCryptStrength strength)
        {
            return Decrypt(s, (int)strength);
        }

        /// <summary>
        /// Identity ticket of a user: the user's Guid, the number given and the time it was made.
        /// GetUserGuidByIdentityTicket reads it back.
        /// </summary>
        public static string GetIdentityTicket(long UserId, Guid UserGuid)
        {
            return Encrypt(IdentityMark + "\n" + UserGuid.ToString() + "\n" + UserId + "\n" + DateTime.UtcNow.Ticks, 1);
        }

        /// <summary>
        /// The identity ticket in the form that travels in cookies and URLs ('+' as ':', '/' as '|').
        /// </summary>
        public static string GetIdentityTicketToken(int UserId, Guid UserGuid)
        {
            return GetIdentityTicket(UserId, UserGuid).Replace('+', ':').Replace('/', '|');
        }

        /// <summary>
        /// Turns a token from a cookie or URL back into a ticket.
        /// </summary>
        public static string ConvertInternalToken(string Token)
        {
            if (Token == null)
                return null;
            return Token.Replace(':', '+').Replace('|', '/').Replace(' ', '+');
        }

        /// <summary>
        /// Success with the user's Guid and the ticket's age in LapseSeconds; a changed or foreign
        /// ticket gives INVALID_TICKET.
        /// </summary>
        public static GuidResult GetUserGuidByIdentityTicket(string Ticket)
        {
            GuidResult ret = new GuidResult();
            ret.Reason = FAILED_REASON.INVALID_TICKET.ToString();
            if (string.IsNullOrEmpty(Ticket))
                return ret;
            string[] parts = Decrypt(ConvertInternalToken(Ticket), 1).Split('\n');
            if (parts.Length != 4 || parts[0] != IdentityMark)
                return ret;
            try
            {
                ret.Guid = new Guid(parts[1]);
                ret.LapseSeconds = (DateTime.UtcNow - new DateTime(long.Parse(parts[3]), DateTimeKind.Utc)).TotalSeconds;
                ret.Success = true;
                ret.Reason = "";
            }
            catch (Exception)
            {
                ret.Guid = Guid.Empty;
            }
            return ret;
        }

        /// <summary>
        /// Ticket the servers of this installation give each other for service calls.
        /// </summary>
        public static string GetSystemToken(string Purpose)
        {
            return Encrypt(SystemMark + "\n" + Purpose + "\n" + DateTime.UtcNow.Ticks, 1);
        }

        /// <summary>
        /// True for a system token of this installation that is less than 12 hours old.
        /// </summary>
        public static bool CheckSystemToken(string Token)
        {
            if (string.IsNullOrEmpty(Token))
                return false;
            string[] parts = Decrypt(ConvertInternalToken(Token), 1).Split('\n');
            if (parts.Length != 3 || parts[0] != SystemMark)
                return false;
            long ticks;
            if (!long.TryParse(parts[2], out ticks))
                return false;
            return DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < SystemTokenLife;
        }

        /// <summary>
        /// Ticket for a peer share (the share's ACL id), made at Created; it holds for 30 days.
        /// </summary>
        public static string GetPeerShareTicket(Guid AclId, DateTime Created)
        {
            return Encrypt(PeerShareMark + "\n" + AclId.ToString() + "\n" + Created.ToUniversalTime().Ticks, 1);
        }

        /// <summary>
        /// The ACL id of a peer share ticket and when it runs out; Guid.Empty for a bad or expired one.
        /// </summary>
        public static Guid GetShareInfoByTicket(string Ticket, out DateTime ExpireTime)
        {
            ExpireTime = DateTime.MinValue;
            if (string.IsNullOrEmpty(Ticket))
                return Guid.Empty;
            string[] parts = Decrypt(ConvertInternalToken(Ticket), 1).Split('\n');
            if (parts.Length != 3 || parts[0] != PeerShareMark)
                return Guid.Empty;
            try
            {
                ExpireTime = new DateTime(long.Parse(parts[2]), DateTimeKind.Utc).Add(PeerShareLife).ToLocalTime();
                if (DateTime.Now > ExpireTime)
                    return Guid.Empty;
                return new Guid(parts[1]);
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Lower-case hex SHA-1 of the UTF-8 text.
        /// </summary>
        public static string GetSha1Hash(string s)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
            }
        }

        public static byte[] MD5ComputeHash(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        /// <summary>
        /// Upper-case hex hash of the UTF-8 password, format "MD5" or "SHA1" (any case); other
        /// formats throw ArgumentException.
        /// </summary>
        public static string HashPasswordForStoringInConfigFile(string Password, string Format)
        {
            HashAlgorithm alg;
            if (string.Compare(Format, "md5", true) == 0)
                alg = MD5.Create();
            else if (string.Compare(Format, "sha1", true) == 0)
                alg = SHA1.Create();
            else
                throw new ArgumentException("Invalid hash format: " + Format);
            using (alg)
            {
                return ToHex(alg.ComputeHash(Encoding.UTF8.GetBytes(Password)));
            }
        }

        static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.Key = AccessMgr.GetTicketBytes_Key(32);
            aes.IV = AccessMgr.GetTicketBytes_IV(16);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        static byte[] m_MacKey = null;

        static byte[] Mac(byte[] data)
        {
            if (m_MacKey == null)
                m_MacKey = AccessMgr.GetTicketBytes_Mac(32);
            using (HMACSHA256 hmac = new HMACSHA256(m_MacKey))
            {
                byte[] full = hmac.ComputeHash(data);
                byte[] mac = new byte[16];
                Buffer.BlockCopy(full, 0, mac, 0, 16);
                return mac;
            }
        }
    }
}
