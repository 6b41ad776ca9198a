/*
 * Holds four public string fields describing a group (id, name, m_Sid, host id) and nothing more.
 */
namespace user
{
    using Newtonsoft.Json;
    using System.Data.SqlClient;

    public class ProxiedGroup
    {
        public string m_GroupId;
        public string m_GroupName;
        public string m_Sid;
        public string m_HostId;


        public ProxiedGroup()
        {
        }

 
        
    }
}
