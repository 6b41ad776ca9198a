/*
 * Plain holder that groups a DFS path with a host name and a share name, all set by the
 * constructor.
 */
using System;

namespace user
{
    public class DFSInfo
    {
        public String mDFSPath;
        public String mHost;
        public String mShare;
        public DFSInfo(String Path, String Host, String Share)
        {
            mDFSPath = Path;
            mHost = Host;
            mShare = Share;
        }
    }
}
