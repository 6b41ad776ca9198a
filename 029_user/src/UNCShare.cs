using System;

namespace user
{
    /// <summary>
    /// One pooled share connection of a UNCHost, reference counted; the connection is made
    /// through UNCConnection.
    /// </summary>
    public class UNCShare
    {
        public int m_Index = 0;
        public string m_Host = null;
        public string m_Ip = null;
        public string m_Share = null;
        public string m_User = null;
        public string m_Domain = null;
        public bool m_Used = false;
        public bool m_CloseOnRelease = false;
        int m_RefCount = 0;
        UNCConnection m_Connection = null;

        public bool InitializeHost(string HostName, string Ip)
        {
            m_Host = HostName;
            m_Ip = Ip;
            return !string.IsNullOrEmpty(HostName);
        }

        public bool CreateConnection(string ShareName, string UserName, string Password, string Domain)
        {
            Close();
            m_Share = ShareName;
            m_User = UserName;
            m_Domain = Domain;
            m_Connection = new UNCConnection(@"\\" + (string.IsNullOrEmpty(m_Ip) ? m_Host : m_Ip) + @"\" + ShareName, UserName, Domain, Password);
            return m_Connection.Connected;
        }

        public bool HasActiveShare()
        {
            return m_Connection != null && m_Connection.Connected && m_Connection.IsShareAlive(m_Connection.UNCPath);
        }

        public void AddRef()
        {
            lock (this)
            {
                m_RefCount++;
                m_Used = true;
            }
        }

        public void Release()
        {
            lock (this)
            {
                m_RefCount--;
                if (m_RefCount > 0)
                    return;
                m_RefCount = 0;
                m_Used = false;
            }
            if (m_CloseOnRelease)
                Close();
        }

        public void Close()
        {
            if (m_Connection != null)
            {
                m_Connection.Dispose();
                m_Connection = null;
            }
        }
    }
}
