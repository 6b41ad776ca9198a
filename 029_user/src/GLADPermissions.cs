using System;

namespace user
{
    /// <summary>
    /// GLAD 权限掩码
    /// 
    /// </summary>
    [Flags]
    public enum GLPermissionMask : int
    {
        /// <summary>
        /// Flags combine with bitwise OR, e.g. read|write|delete = 1+4+8 = 13.
        /// </summary>
        none = 0,
        read = 1,
        list = 2,                   // no info about folder, just for Present in the Right Panel, what can be get is IsFolder, Name, Url
        write = 4,
        delete = 8,

        share = 16,                 //Allow one folder to external share

        view = 32,
        download = 64,

        collect_info = 128,         // Get Device info

        // Virtual folder, use it for all default folder permission as add (Add a device) without view (don't expose in the user content)

        add = 256,
        /// <summary>
        /// Values 512 to 2048 are unused; deny and the bits after it are set apart from ordinary
        /// rights.
        /// </summary>
        deny = 4096,                // give server a way to force deny.
        cluster_admin = 8192,       // Give cluster admin right to one user
        hide_denied = 16384,        // when deny list folder content, hide the content.
    }

    /// <summary>
    /// Explicit values make folder = 0 the default.
    /// </summary>
    public enum GLADTargetType
    {

        folder = 0,
        file = 1,
        root = 2,
    }
}
