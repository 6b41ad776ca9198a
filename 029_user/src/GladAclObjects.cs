/*
 * Gathers the slash-prefixed object path strings that name the areas ACL entries are kept for.
 * Each entry is a public static string field rather than a const.
 */
namespace user
{
    public class GladAclObjects
    {
        /// <summary>
        /// Lookups such as GladUserAcls.TestObjectAccessRight use the default Dictionary string
        /// comparer, which is ordinal and case-sensitive. A stored object name therefore has to
        /// match these values exactly, including the leading slash.
        /// </summary>
        public static string GLAD_STORAGE_MANAGER = "/StorageManager";
        public static string GLAD_TEAM_FOLDERS = "/TeamFolders";
        public static string GLAD_USER_MANAGER = "/UserManager";
        public static string GLAD_GROUP_MANAGER = "/GroupManager";
        public static string GLAD_TEAM_MANAGER = "/TeamManager";
        public static string GLAD_RESELLER_MANAGER = "/ResellerManager";
        public static string GLAD_GUESTUSER_MANAGER = "/GuestUserManager";
        public static string GLAD_ROLE_MANAGER = "/RoleManager";
        public static string GLAD_SHARE_MANAGER = "/ShareManager";        
        public static string GLAD_GROUP_POLICY = "/GroupPolicy";
        public static string GLAD_AD_SETTINGS = "/ADSetting";
        public static string GLAD_BRANDING = "/Branding";
        public static string GLAD_AUDIT = "/AuditTrace";
        public static string GLAD_CHANGE_LOG = "/FileChangeLog";
        public static string GLAD_DEV_MGR = "/DevMgr";        
        public static string GLAD_CLUSTER_INFO = "/ClusterInfo";
        public static string GLAD_CLUSTER_REPORTS = "/ClusterReports";
        public static string GLAD_DASHBOARD = "/Dashboard";
    }
}
