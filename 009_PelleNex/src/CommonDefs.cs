/*
 * Holds numeric and string constants shared across the client. They cover license bit flags,
 * window message and command codes, dialog, menu and resource identifiers, counter indices and
 * backup-set tag names. Nothing here runs code. The values matter only because other code sends,
 * stores or compares them, so changing a number changes what that code exchanges or looks up. Each
 * group follows its own numbering scheme: the license values are single bits, while the command
 * codes and counter indices run in sequences.
 */
using System;

namespace PelleNex
{
    public class CommonDefs
    {
        /// <summary>
        /// Matches the Win32 MAX_PATH limit of 260 characters for a path, counting the terminating
        /// null.
        /// </summary>
        public const int MAX_PATH = 260;

        #region OpenDrive License Type

        /// <summary>
        /// 未登录
        /// </summary>
        public const int WOS_LIC_NONE = 0x00;

        /// <summary>
        /// 登录
        /// </summary>
        public const int WOS_LIC_HAS_ACCOUNT = 0x001;

        /// <summary>
        /// 登录验证通过
        /// </summary>
        public const int WOS_LIC_VERIFIED = 0x002;

        /// <summary>
        /// 有备份权限
        /// </summary>
        public const int WOS_LIC_SNAPSHOT_BACKUP = 0x004;

        /// <summary>
        /// 有同步权限
        /// </summary>
        public const int WOS_LIC_MOUNTSP = 0x008;

        /// <summary>
        /// 有存储的权限
        /// </summary>
        public const int WOS_LIC_HASSTORAGE = 0x010;

        /// <summary>
        /// Like every WOS_LIC_ value except WOS_LIC_NONE, this is a single bit. A license value can
        /// therefore hold several of them ORed together, each tested with &amp;. For example, 0x003
        /// means both WOS_LIC_HAS_ACCOUNT and WOS_LIC_VERIFIED. WOS_LIC_NONE, at 0, is the only
        /// value with no bit set.
        /// </summary>
        public const int WOS_LIC_ADMIN = 0x020;

        /// <summary>
        /// 试用模式
        /// </summary>
        public const int WOS_LIC_TRIAL = 0x040;

        /// <summary>
        /// 用户超quoto后禁用操作
        /// </summary>
        public const int WOS_LIC_DISABLEQUOTA = 0x080;

        /// <summary>
        /// Bits from 0x0100 upward continue the same one-bit pattern. A value such as 0x0101 holds
        /// both this flag and WOS_LIC_HAS_ACCOUNT.
        /// </summary>
        public const int WOS_LIC_DISABLECACHE_FLAG = 0x0100;

        public const int WOS_LIC_GUEST = 0x0200;

        public const int WOS_LIC_KEEP_CMD_CHANNEL = 0x0400;

        /// <summary>
        /// This value and the three after it take the next four bits in turn. All license flags up
        /// to 0x4000 therefore fit in 15 bits, and no two overlap.
        /// </summary>
        public const int WOS_LIC_SET_LAST_MODIFIED = 0x0800;
        public const int WOS_LIC_FORCEVERSIONED_FLAG = 0x1000;//强制multiple  snapsbot  license 写死
        public const int WOS_LIC_SETFOLDER_LAST_MODIFIED = 0x2000;//强制文q件夹  需Set  last  modified
        public const int WOS_LIC_NO_OFFLINE_FLAG = 0x4000;
        #endregion OpenDrive License Type

        /// <summary>
        /// WM_COPYDATA and WM_COMMAND carry the standard Win32 message numbers, with WM_COMMAND,
        /// 0x0111, written in decimal. They only work if they keep those values.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;
        public const int WM_COMMAND = 273;
        /// <summary>
        /// WM_SHELLCTRL, 0x433, and WM_TASK_TRACKER, 0x423, lie above WM_USER (0x0400), the range
        /// Win32 leaves for application-defined messages. Sender and receiver must use the same
        /// number.
        /// </summary>
        public const int WM_SHELLCTRL = 0x433;

        public const int WM_TASK_TRACKER = 0x423;

        /// <summary>
        /// Shell扩展签名，share file
        /// </summary>
        public const int CMD_SHARE_FILE = 0x00;

        /// <summary>
        /// Shell扩展签名，share folder
        /// </summary>
        public const int CMD_SHARE_FOLDER = 0x01;

        /// <summary>
        /// Shell扩展签名，attach，创建软链接
        /// </summary>
        public const int CMD_ATTACH_LOCAL = 0x02;

        /// <summary>
        /// Shell扩展签名，dettach，删除缓存的数据和软链接
        /// </summary>
        public const int CMD_DEATCH_LOCAL = 0x03;

        /// <summary>
        /// The CMD_ codes run from 0x00 to 0x1a without gaps, so the next free value in that run is
        /// 0x1b.
        /// </summary>
        public const int CMD_FILE_ATTR = 0x04;

        public const int CMD_SHOW_NOTIFCATION = 0x05;

        public const int CMD_SHOW_NOTIFCATION1 = 0x06;

        public const int CMD_DRAG_ATTACH = 0x07;

        public const int CMD_ENABLE_OFFLINE = 0x08;

        public const int CMD_DISABLE_OFFLINE = 0x09;

        public const int CMD_CHECK_OUT = 0x0A;

        public const int CMD_GET_CHECKOUT = 0x0B;

        public const int CMD_CHECK_IN = 0x0C;

        public const int CMD_FOLDER_ATTACHED = 0x0D;

        public const int CMD_DEATCH = 0x0E;

        public const int CMD_SHARE_LOCAL_FOLDER = 0x0F;

        public const int CMD_SHARE_LOCAL_FILE = 0x10;

        public const int CMD_FILE_STATUS = 0x11;

        public const int CMD_FORCE_REFRESH = 0x12;

        public const int CMD_FORCE_SYNC_FILE = 0x13;

        public const int CMD_FILE_VERSION = 0x14;

        public const int CMD_SYNC_OFFLINE_FOLDER = 0x15;

        public const int CMD_PUBLIC_LINK = 0x16;

        public const int CMD_WEB_FOLDER = 0x17;

        public const int CMD_REQUEST_FILE = 0x18;

        public const int CMD_MARK_DOWNLOAD = 0x19;

        public const int CMD_WEB_FILE = 0x1a;

        /// <summary>
        /// CMD_OPEN_FOLDER sits well outside the 0x00 to 0x1a run, at 0x3F3, which is 1011 in
        /// decimal.
        /// </summary>
        public const int CMD_OPEN_FOLDER = 0x3F3;

        /// <summary>
        /// These two are written in decimal; 100 and 101 are 0x64 and 0x65, which are also clear of
        /// the 0x00 to 0x1a command run.
        /// </summary>
        public const int CMD_MSG_BOX = 100;
        public const int CMD_TASK_TRACKER = 101;

        /// <summary>
        /// The dialog, menu and other IDs from here to ID_SYSTRAY_STATUS_CHANGE are all distinct
        /// decimal values. Only IDM_DUMP_FILEHANDLE and IDM_DUMP_LOCKS are adjacent, at 312 and
        /// 313.
        /// </summary>
        public const int IDD_FORCE_EXIT = 935;

        public const int IDD_EXIT = 105;

        public const int IDD_FORCE_SIGNOUT = 980;

        public const int IDM_DUMP_FILEHANDLE = 312;

        public const int IDM_DUMP_LOCKS = 313;

        public const int IDD_USER_DELETED = 978;

        public const int ID_LAUNCH_VDM = 131;

        public const int ID_SYSTRAY_STATUS_CHANGE = 999;

        #region bars

        /// <summary>
        /// 产品名称
        /// </summary>
        public const int IDBR_PRODUCT_NAME = 102;

        /// <summary>
        /// The IDBR_ values are decimal identifiers, not bits, and all are distinct. There is a
        /// contiguous block from 219 to 224, and IDBR_DRIVE_ICON_DATA stands apart at 813.
        /// </summary>
        public const int IDBR_ICON_PRODUCT = 119;

        public const int IDBR_COMPANY_URL = 121;

        public const int IDBR_SUPPORT_URL = 122;

        public const int IDBR_COPY_RIGHT = 123;

        public const int IDBR_CLOUD_NAME = 197;

        public const int IDBR_HIDE_SIGNUP = 205;

        public const int IDBR_DRIVE_ICON = 213;

        public const int IDBR_APP_ICON_FILE = 214;

        public const int IDBR_SSO_NAME = 219;

        public const int IDBR_SSO_LINK = 220;

        public const int IDBR_APP_ICON_LINK = 221;

        public const int IDBR_MAIN_COLOR = 222;

        public const int IDBR_DRIVE_ICON_LINK = 223;

        public const int IDBR_SSO_DEFAULT_BROWSER = 224;

        public const int IDBR_DRIVE_ICON_DATA = 813;
        #endregion bars

        #region Counters

        #region WSHelperCounters
        /// <summary>
        /// 缓冲区使用量
        /// </summary>
        public const uint WOS_COUNTER_BUFFER = 0;

        /// <summary>
        /// linker使用量
        /// </summary>
        public const uint WOS_COUNTER_LINK = 1;

        // HTTP handling
        public const uint WOS_COUNTER_CHANNEL = 2;

        /// <summary>
        /// Counter indices are plain sequential numbers, not bit flags. They start from
        /// WOS_COUNTER_BUFFER at 0, and each is one more than the one before it until the gap after
        /// 35.
        /// </summary>
        public const uint WOS_COUNTER_SOCKET = 3;

        public const uint WOS_COUNTER_HTTP_PROXY_CLIENT = 4;

        public const uint WOS_COUNTER_HTTP_PROXY_SERVER = 5;

        public const uint WOS_COUNTER_NAMEVALUE_PAIR = 6;

        public const uint WOS_COUNTER_RESPONSE_HDR = 7;

        public const uint WOS_COUNTER_SELF_GROWBUFFER = 8;

        public const uint WOS_COUNTER_HTTP_REQUEST = 9;

        public const uint WOS_COUNTER_HTTPCONTEXT = 10;

        public const uint WOS_COUNTER_MINIWEBSERVERHANDLER = 11;

        public const uint WOS_COUNTER_WEBDAVMODULE = 12;

        public const uint WOS_COUNTER_WEBDAVMODULE_CHANNELHANDLER = 13;

        public const uint WOS_COUNTER_WEBDAVSP_PUTHANDLER = 14;

        public const uint WOS_COUNTER_WEBDAVSP_CHANNELHANDLER = 15;

        public const uint WOS_COUNTER_HTTP_CONN_OBJ = 16;

        public const uint WOS_COUNTER_HTTP_DOC_HANDLER = 17;

        public const uint WOS_COUNTER_HTTP_PICASA_HANDLER = 18;

        public const uint WOS_COUNTER_WEBDAV_SESSION_CTXT = 19;

        public const uint WOS_COUNTER_WEBDAV_SESSION = 20;

        public const uint WOS_COUNTER_MINI_WEBSVR_IP = 21;

        public const uint WOS_COUNTER_DEPLOY_TYPE = 22;

        public const uint WOS_COUNTER_WEBDRV = 23;

        public const uint WOS_COUNTER_MINI_WEBSVR_PORT = 24;

        public const uint WOS_COUNTER_SIDEPANEL_WND = 25;

        public const uint WOS_COUNTER_RUNNINGTASK = 26;

        public const uint WOS_COUNTER_SCHEDULETASK = 27;

        public const uint WOS_COUNTER_TASKMANHWND = 28;

        public const uint WOS_COUNTER_ONDEMAND_DOWNLAOD = 29;

        public const uint WOS_COUNTER_SVC_IP = 30;

        public const uint WOS_COUNTER_SVC_PORT = 31;

        public const uint WOS_COUNTER_SVC_INBOUND = 32;

        public const uint WOS_COUNTER_SVC_OUTBOUND = 33;

        public const uint WOS_COUNTER_ACTIVE = 34;

        public const uint WOS_COUNTER_MAX_CONN = 35;

        /// <summary>
        /// The sequence skips 36: WOS_COUNTER_MAX_CONN is 35 and WOS_COUNTER_SINGLE_STORAGE is 37,
        /// so no constant here has the value 36.
        /// </summary>
        public const uint WOS_COUNTER_SINGLE_STORAGE = 37;

        public const uint WOS_COUNTER_MEZEO_STORAGE = 38;

        public const uint WOS_COUNTER_SIMU_READDIRCHANGE = 39;

        /// <summary>
        /// From here the names drop the WOS_COUNTER_ prefix, but the indices continue the same
        /// sequence without gaps, 40, 41 and so on, up to WOS_IS_WCSHELL at 90.
        /// </summary>
        public const uint WOS_RELAY_CONNECTED = 40;

        public const uint WOS_SYNC_RUNNING = 41;

        public const uint WOS_SYS_LICCAP = 42;

        public const uint WOS_SYS_INTRIAL = 43;

        public const uint WOS_SYS_SHOWBAR = 44;

        public const uint WOS_CHANGE_VER = 45;

        public const uint WOS_DOMAIN_CHANGE_VER = 46;

        public const uint WOS_MOUNTING = 47;

        public const uint WOS_STARTVERSION = 48;

        public const uint WOS_USER_VDIR_COUNT = 49;

        public const uint WOS_FIRST_TIME_COUNT = 50;

        public const uint WOS_EDITION_COUNT = 51;

        public const uint WOS_ENABLE_LOCKING = 52;

        /// <summary>
        /// offline模式
        /// </summary>
        public const uint WOS_OFFLINE_MODE = 53;

        public const uint WOS_IDLE_MODE = 54;

        public const uint WOS_LOGIN_STATUS = 55;

        public const uint WOS_FILESYS_ACTION_TICK = 56;

        public const uint WOS_SCANFILE_TASK = 57;

        public const uint WOS_DISABLE_ATTACH = 58;

        public const uint WOS_FORCE_LOCK = 59;

        public const uint WOS_NO_NETWORK_FLAG = 60;

        /// <summary>
        /// pic preview 标记，用于去服务器获取文件并发预览
        /// </summary>
        public const uint WOS_PIC_PREVIEW_FLAG = 61;

        /// <summary>
        /// no dd
        /// </summary>
        public const uint WOS_NO_DD_FLAG = 62;

        /// <summary>
        /// slow network
        /// </summary>
        public const uint WOS_DELAY_SYNC = 63;

        /// <summary>
        /// 是否有home dir
        /// </summary>
        public const uint WOS_NO_HOMEDIR_FLAG = 64;

        /// <summary>
        /// WOS_OFFLINE_ALL_FLAG takes 65 between two commented flags; like its neighbours it is an
        /// index, not a bit mask.
        /// </summary>
        public const uint WOS_OFFLINE_ALL_FLAG = 65;

        /// <summary>
        /// 有udd
        /// </summary>
        public const uint WOS_NO_UDD_FLAG = 66;

        public const uint WOS_SYSTEM_READY = 67;

        public const uint WOS_SLOW_NETWORKMODE_FALG = 68;

        public const uint WOS_ALLOW_0_BYTE_FILE_FLAG = 69;

        public const uint WOS_FORCE_OFFLINE_FLAG = 70;

        public const uint WOS_TERM_MODE_FLAG = 71;

        public const uint WOS_SYNC_STATUS = 72;

        public const uint WOS_FILESYS_LASTEVENT = 73;

        public const uint WOS_LAST_CONTEXT_MENU = 74;

        public const uint WOS_DELAY_UNLOCK = 75;

        public const uint WOS_ALLOW_NO_EXT = 76;

        /// <summary>
        /// hide offline标记，要把来自client_side_helper的请求转义为NOOFFLINE请求
        /// </summary>
        public const uint WOS_HIDE_OFFLINE = 77;

        public const uint WOS_NO_CHECKOUT = 78;

        public const uint WOS_NO_CAD = 79;

        public const uint WOS_AUTO_READONLY = 80;

        public const uint WOS_INCLUDE_DOT_FLAG = 81;

        public const uint WOS_ALLOWHIDDEN_FILE_FLAG = 82;

        public const uint WOS_SHUTTING_DOWN_FLAG = 83;

        public const uint WOS_USE_CLIENT_SHELL = 84;

        public const uint WOS_CACHE_SIZE_HI = 85;

        public const uint WOS_CACHE_SIZE_LOW = 86;

        public const uint WOS_BW_OUTBOUND = 87;

        public const uint WOS_BW_INBOUND = 88;

        public const uint WOS_SYNC_FLAG = 89;

        /// <summary>
        /// At 90 this is the highest counter index, so 91 is the next unused one.
        /// </summary>
        public const uint WOS_IS_WCSHELL = 90;

        #endregion WSHelperCounters

        #endregion Counters

        #region Backup Sets

        /// <summary>
        /// The Tag strings are exact key text. Changing one changes the key that any code using it
        /// writes and looks up.
        /// </summary>
        public const string TagCloudBackupSets = "cloud_backup_sets";
        public const string TagCurrentBackupInfo = "current_backup_info";
        public const string TagtBackupSetScheduleSettings = "backup_schedule_settings";

        public const string TagBackupSetInfo = "backup_set_info";
        public const string TagBackupSetTargetFolders = "backup_set_targets";

        public const string TagBackupSetTaskRun = "backup_task_run";
        public const string TagBackupSetLastTaskRun = "backup_task_run_last";
        public const string TagBackupSetCurrentTaskRun = "backup_task_run_current";

        /// <summary>
        /// Unlike the tags above it, this is a display-style name string rather than a lowercase
        /// key.
        /// </summary>
        public const string LeagcyBackupSetName = "Default Backup Set";
        #endregion Backup Sets
    }
}
