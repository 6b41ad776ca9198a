using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace user
{
    /// <summary>
    /// Key and IV for tickets. Both are derived from the installation's ticket secret, the value
    /// TicketKey under HKLM\SOFTWARE\Tallanor\Enterprise (next to DBConn). An installation without
    /// one gets a random secret written there on first use; cluster nodes share it by copying the value.
    /// </summary>
    public class AccessMgr
    {
        public const string TicketKeyName = "TicketKey";
        static byte[] m_Secret = null;
        static readonly object m_Lock = new object();

        public static byte[] GetTicketBytes_Key(int n)
        {
            return Derive("ticket-key", n);
        }

        public static byte[] GetTicketBytes_IV(int n)
        {
            return Derive("ticket-iv", n);
        }

        internal static byte[] GetTicketBytes_Mac(int n)
        {
            return Derive("ticket-mac", n);
        }

        static Dictionary<string, byte[]> m_Derived = new Dictionary<string, byte[]>();

        static byte[] Derive(string label, int n)
        {
            string name = label + n;
            lock (m_Derived)
            {
                if (!m_Derived.ContainsKey(name))
                {
                    using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(GetSecret(), Encoding.ASCII.GetBytes(label), 1000))
                    {
                        m_Derived[name] = kdf.GetBytes(n);
                    }
                }
                return (byte[])m_Derived[name].Clone();
            }
        }

        static byte[] GetSecret()
        {
            lock (m_Lock)
            {
                if (m_Secret != null)
                    return m_Secret;

                string secret = TallanorCloud.GetRegValue(TicketKeyName);
                if (string.IsNullOrEmpty(secret))
                {
                    byte[] rnd = new byte[32];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(rnd);
                    }
                    secret = Convert.ToBase64String(rnd);
                    string err = TallanorCloud.AddRegValue(TicketKeyName, secret);
                    if (!string.IsNullOrEmpty(err))
                        throw new Exception("[AccessMgr]cannot store the ticket key:" + err);
                    Trace.WriteLine("[AccessMgr]created the ticket key");
                }
                m_Secret = Convert.FromBase64String(secret);
                return m_Secret;
            }
        }
    }
}
