/*
 * Permission bits, each a distinct power of two, that combine with | and are tested with &. For
 * example, GLAD_PERM_READ | GLAD_PERM_WRITE is 0x18.
 */
namespace user
{
    public class FileItemPermFlag
    {
        /// <summary>
        /// Zero, so (flags &amp; GLAD_PERM_NONE) is always 0. Test for no permissions with flags ==
        /// GLAD_PERM_NONE.
        /// </summary>
        public static uint GLAD_PERM_NONE = 0x0000;
        public static uint GLAD_PERM_SHAREROOT = 0x0001;
        public static uint GLAD_PERM_REMOTELOCAL = 0x0002;
        public static uint GLAD_PERM_LOCAL = 0x0004;
        public static uint GLAD_PERM_READ = 0x0008;
        public static uint GLAD_PERM_WRITE = 0x0010;
        public static uint GLAD_PERM_DELETE = 0x0020;
        public static uint GLAD_PERM_LIST = 0x0040;
        public static uint GLAD_PERM_VERSIONED = 0x0080;
        public static uint GLAD_PERM_SHARE = 0x0100;
        public static uint GLAD_PERM_ROOT = 0x0200;
        public static uint GLAD_PERM_TEAMFOLDER = 0x0400;
        public static uint GLAD_PERM_NOCACHE = 0x00000800;
    }
}
