using System;
using System.Runtime.InteropServices;

namespace user
{
    public class UNCAccessWithCredentials
    {
        /// <summary>
        /// Drops a connection to a share (netapi32); ForceCond 2 closes it even with open files.
        /// </summary>
        [DllImport("NetApi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint NetUseDel(string UncServerName, string UseName, uint ForceCond);
    }
}
