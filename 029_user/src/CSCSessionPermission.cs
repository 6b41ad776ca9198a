using System;

namespace user
{
    /// <summary>
    /// What an application session may do with its target.
    /// </summary>
    [Flags]
    public enum CSCSessionPermission
    {
        None = 0,
        Read = 1,
        Write = 2,
    }
}
