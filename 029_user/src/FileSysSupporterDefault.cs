/*
 * Sends requests to create a local user and to discover a DFS path through a HostsMgrClient,
 * opening a new client for each call and disposing it once the call returns. Each method first
 * traces its argument together with the current Windows identity's name.
 */
using System;

namespace user
{
    public class FileSysSupporterDefault : FileSysSupporterInterface
    {
        #region FileSysSupporterInterface Members

        public string CreateLocalUser(String UserName, String Password)
        {

            System.Diagnostics.Trace.WriteLine("[FileSysSupporterDefault]:Create User:" + UserName + "," + System.Security.Principal.WindowsIdentity.GetCurrent().Name);
            using (HostsMgrClient client = new HostsMgrClient())
            {
                return client.AddLocalUser(UserName,Password);
            }
        }

        public string DiscoverDFS(string sDFSPath)
        {
            System.Diagnostics.Trace.WriteLine("[FileSysSupporterDefault]:DiscoverDFS:" + sDFSPath+ "," + System.Security.Principal.WindowsIdentity.GetCurrent().Name);

            using (HostsMgrClient client = new HostsMgrClient())
            {
                // The DFS path is sent with a "$$$" prefix to BrandWindowsClientPackage, and the
                // client's reply string is returned unchanged.
                return client.BrandWindowsClientPackage("$$$" + sDFSPath);
            }

        }
        #endregion
    }
}
