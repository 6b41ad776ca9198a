/*
 * Holds a cluster's name and access point, with a self-hosting flag that starts false.
 */
namespace user
{
    public class HostedCluster
    {
        public bool m_SelfHosted = false;
        public string m_Name;
        public string m_Accesspoint;
        public HostedCluster(string Name, string AccessPoint)
        {
            m_Accesspoint = AccessPoint;
            m_Name = Name;
        }
    }
}
