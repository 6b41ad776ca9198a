/*
 * Holds text values for a client status display, such as product name, client version, user,
 * quota, cache size and sync status, plus a paused flag; every member is a plain settable property
 * with no logic.
 */
namespace PelleNex
{   
    public class ClientUISysInfo
    {        
        public string ProductName
        {
            get;
            set;
        }

        public string ClientVer
        {
            get;
            set;
        }

        public string CurrentUserName
        {
            get;
            set;
        }

        public string StorageQuota
        {
            get;
            set;
        }

        public string CacheSize
        {
            get;
            set;
        }

        public string SyncTaskStatus
        {
            get;
            set;
        }

        public bool Paused
        {
            get;
            set;
        }
    }
}
