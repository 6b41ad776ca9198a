using System;
using Microsoft.Win32.SafeHandles;

namespace user
{
    /// <summary>
    /// A lock the file server holds on a file: the open handle that keeps others out, and the
    /// security context it was opened under.
    /// </summary>
    public class FileSysLock
    {
        public string FilePath;
        public string LockId;
        public SafeFileHandle LockHandle;
        public UserSecureContext mContext;
    }
}
