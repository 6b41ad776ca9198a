/*
 * Keeps the client's login session in static state shared by the whole process, and starts the
 * ticket, token and second-step login workers on one task pool. InitializeClientControl must run
 * first, because every login start and AddSTAWorkItem queues onto mSTAPool. The shell should set
 * DefaultAccessPoint before LoadSavedLoginSession, which restores the last session from the
 * TagLastSession settings. A login worker can pass its result to SaveLoginSession, which fills the
 * fields, may switch the access point and writes the settings back. ResetCurrentLoginSession
 * clears that state again, and StartClientControl/StopClientControl set up and tear down the
 * filters, recent items and user settings.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace PelleNex
{
    /// <summary>
    /// Static-only holder: all members are static, so every caller in the process shares one
    /// session.
    /// </summary>
    public class ClientCtrl
    {
        protected static string mUserName = null;
        protected static string mAccessPoint = null;     
        
        protected static string mCurrentChangeId = null;
        protected static string mNSEndpoint = null;
        protected static string mBackupNSEndpoint = null;
        protected static string mFirstName = null;
        protected static string mLastName = null;
        protected static string mPassword = null;    

        /// <summary>
        /// Starts true and is set true again by StartTokenLogin. SaveLoginSession stores the login
        /// token only while this is true.
        /// </summary>
        protected static bool mAutoLogin = true;

        /// <summary>
        /// Filled from TokenInfo by StartTokenLogin and from the result cookie by SaveLoginSession.
        /// LoadSavedLoginSession does not restore it.
        /// </summary>
        protected static string mCurrentSessionToken = null;        
        protected static user.SingleUser mCurrentUser = null;
        /// <summary>
        /// Set to the default by LoadSavedLoginSession, and replaced by SaveLoginSession only after
        /// the host it derives from the NS endpoint answers.
        /// </summary>
        protected static string mCurrentAccessPoint = null;        
        protected static string mUserId = null;

        protected static LoginMethod mLoginMethod = LoginMethod.unknow;

        protected static user.LoginResult mLastLoginResult = null;
        protected static bool mCmdLineLogin = false;        
        protected static string mInstanceId = null;
        public static string mVer = null;

        public static string ClientVer
        {
            set
            {
                mVer = value; 
            }
            get
            {
                return mVer;
            }
        }
        public static string InstanceId
        {
            set
            {
                mInstanceId = value;
            }
            get
            {
                return mInstanceId;
            }
        }
        /// <summary>
        /// Returns the current access point when it is non-empty, otherwise the default. With only
        /// the default set, the default is returned.
        /// </summary>
        public static string AccessPoint
        {
            get
            {
                if (!string.IsNullOrEmpty(mCurrentAccessPoint))
                {
                    return mCurrentAccessPoint;
                }
                return mAccessPoint;
            }
        }
        public static string DefaultAccessPoint
        {
            set
            {
                mAccessPoint = value;
            }
            get
            {
                return mAccessPoint;
            }
        }
        public static user.LoginResult LastLoginResult
        {
            set
            {
                mLastLoginResult = value;
            }
            get
            {
                return mLastLoginResult;
            }
        }       
        public static bool CmdLineLogin
        {
            set
            {
                mCmdLineLogin = value;
            }
            get
            {
                return mCmdLineLogin;
            }
        }
        public static LoginMethod LoginMethod
        {
            set
            {
                mLoginMethod = value;
            }
            get
            {
                return mLoginMethod;
            }
        }
        public static string SessionToken
        {
            get
            {
                return mCurrentSessionToken;
            }
        }
        public static user.SingleUser CurrentUser
        {
            get
            {
                return mCurrentUser;
            }
        }
        public static string SessionUserName
        {
            get
            {
                return mUserName;
            }
        }
        public static string SessionUserId
        {
            get
            {
                return mUserId;
            }
        }
        public static ClientState ClientShellState
        {
            set;get;
        }
       
        public static string LastError
        {
            set;get;
        }
 
        /// <summary>
        /// Uses the ticket string itself as a boolean settings key to mark it as consumed. The mark
        /// is written before the worker is queued, so a ticket is tried at most once even if that
        /// login later fails, and a second call returns false without queuing anything.
        /// </summary>
        public static bool TicketLogin(string AP, string Ticket)
        {
            if(WOSSettings.GetBoolean(Ticket, false))
            {
                System.Diagnostics.Trace.WriteLine("[LoginToCloud][tikcet]" + AP + ", already used");
                return false;
            }
            System.Diagnostics.Trace.WriteLine("[LoginToCloud][tikcet]" + AP);
            WOSSettings.SetBoolean(Ticket, true);
            mLoginMethod = LoginMethod.ticket;
            mSTAPool.AddTaskItem(new AsyncTicketLoginWorker(AP, Ticket));
            return true;
        }
        /// <summary>
        /// Seeds the default access point, token and user name from the saved token before the
        /// worker runs, so AccessPoint and SessionToken already reflect it while the login is in
        /// flight.
        /// </summary>
        public static bool StartTokenLogin(SavedTokenInfo TokenInfo)
        {
            System.Diagnostics.Trace.WriteLine("[cshell][LoginToCloud][token]" + TokenInfo.AccessPoint + "," + 
                TokenInfo.UserName);
            
            mAutoLogin = true;
            mAccessPoint = TokenInfo.AccessPoint;
            mCurrentSessionToken = TokenInfo.Token;
            mUserName = TokenInfo.UserName;

            mLoginMethod = LoginMethod.token;
            mSTAPool.AddTaskItem(new AsyncTokenLoginWorker(TokenInfo));

            return true;
        }
        /// <summary>
        /// Relies on LastLoginResult having been set by the first login step. It also uses
        /// AccessPoint, so a current access point adopted by SaveLoginSession is preferred over the
        /// default.
        /// </summary>
        public static bool FinishSecondAuthLogin(string Code)
        {
            System.Diagnostics.Trace.WriteLine("[cshell][LoginToCloud][FinishSecondAuthLogin]" + AccessPoint+","+mAccessPoint+","+mCurrentAccessPoint);
            mLoginMethod = LoginMethod.second_step_finish;
            mSTAPool.AddTaskItem(new AsyncFinishSecondAuthLoginWorker(AccessPoint, mLastLoginResult, Code));
            return true;
        }
        /// <summary>
        /// Restores the session fields from TagLastSession. mCurrentAccessPoint is taken from
        /// mAccessPoint, so DefaultAccessPoint must be set before this runs.
        /// </summary>
        public static void LoadSavedLoginSession()
        {
            mCurrentAccessPoint = mAccessPoint;                      
            mCurrentChangeId = CSSettings.GetSingleSetting("CurrentChangeId", CSSettings.TagLastSession);
            mNSEndpoint = CSSettings.GetSingleSetting("NSEndpoint", CSSettings.TagLastSession);
            mBackupNSEndpoint = CSSettings.GetSingleSetting("BackkupServerAddr", CSSettings.TagLastSession);
            mUserId = CSSettings.GetSingleSetting("GCloudUserId", CSSettings.TagLastSession);
            mUserName = CSSettings.GetSingleSetting("CurrentUser", CSSettings.TagLastSession);
            
            mFirstName = CSSettings.GetSingleSetting("CurrentUserFirstName", CSSettings.TagLastSession);
            mLastName = CSSettings.GetSingleSetting("CurrentUserLastName", CSSettings.TagLastSession);

            // A missing value falls back to 3, the same value ResetCurrentLoginSession puts back.
            TraceCounter.WOS_ACCOUNT_CAP = CSSettings.GetUInt32Value("CachedCap", 3, CSSettings.TagLastSession);

            // Placeholder user holding only the stored e-mail. It is kept when no cached user
            // object exists or when deserialising it throws or yields null.
            mCurrentUser = new user.SingleUser();
            mCurrentUser.Email = mUserName;
            try
            {
                string user_str = CSSettings.GetSingleSetting("CurrentUserObject", CSSettings.TagLastSession);
                if (!string.IsNullOrEmpty(user_str))
                {
                    user.SingleUser cached_user = JsonConvert.DeserializeObject<user.SingleUser>(user_str);
                    if (cached_user != null)
                    {
                        mCurrentUser = cached_user;
                        GTrace.TraceI("[LoadSession][user]" + cached_user.Email);
                    }
                }
                else
                {
                    GTrace.TraceI("[LoadSession][user]non");
                }
            }
            catch (Exception e)
            {
                GTrace.TraceException("[LoadSession][user]", e);
            }
        }
        /// <summary>
        /// lr.User must be non-null, since its fields are read here without a check. In-memory
        /// state is updated first and the settings are written afterwards.
        /// </summary>
        public static void SaveLoginSession(user.LoginResult lr)
        {
            mCurrentSessionToken = lr.Cookie;
            mCurrentUser = lr.User;
            mUserId = lr.User.UserGuid.ToString();
            mUserName = lr.User.Email;
            mCurrentChangeId = lr.CurrentChangeId.ToString();            
            mNSEndpoint = lr.NSEndPoint;
            mBackupNSEndpoint = lr.BackupNSEndPoint;
            mFirstName = lr.User.FirstName;
            mLastName = lr.User.LastName;
           
            try
            {
                // Keeps only the scheme and host of the NS endpoint, so any port and path are
                // dropped, and probes that host with a GET that has a 30-second timeout.
                Uri uri = new Uri(lr.NSEndPoint);
                string newAP = uri.Scheme + "://" + uri.DnsSafeHost;

                WebRequest request = WebRequest.Create(newAP + "/namespace/n.svc/helloworld");
                request.Method = "GET";
                request.Timeout = 30000;               
                try
                {                    
                    using (WebResponse response = request.GetResponse())
                    {
                    }
                    // Reached only if GetResponse did not throw. On a WebException the previous
                    // current access point stays in use.
                    mCurrentAccessPoint = newAP;
                }
                catch (WebException e)
                {
                    GTrace.TraceException("[SaveLoginSession]" + mCurrentAccessPoint+","+mAccessPoint, e);
                }
            }
            catch (Exception e)
            {
                GTrace.TraceException("[SaveLoginSession]" + lr.NSEndPoint, e);
            }
            
            GTrace.TraceI("[SaveLoginSession]" + mCurrentAccessPoint + "," +mAccessPoint);

            // Backup and portal addresses are written only when non-empty, so earlier stored
            // values survive a result that omits them.
            if (!string.IsNullOrEmpty(lr.BackupNSEndPoint))
            {
                CSSettings.AddOrUpdateSetting("BackkupServerAddr", lr.BackupNSEndPoint, CSSettings.TagLastSession);
            }
            if(!string.IsNullOrEmpty(lr.PortalServer))
            {
                CSSettings.AddOrUpdateSetting("PortalServer", lr.PortalServer, CSSettings.TagLastSession);
            }
            CSSettings.AddOrUpdateSetting("GCloudUserId", lr.User.UserGuid.ToString(), CSSettings.TagLastSession);
            CSSettings.AddOrUpdateSetting("CurrentUser", lr.User.Email, CSSettings.TagLastSession);
            CSSettings.AddOrUpdateSetting("CurrentUserFirstName", lr.User.FirstName, CSSettings.TagLastSession);
            CSSettings.AddOrUpdateSetting("CurrentUserLastName", lr.User.LastName, CSSettings.TagLastSession);
            // Stores the current access point, which the probe above may or may not have changed.
            CSSettings.AddOrUpdateSetting("LastAccessPoint", mCurrentAccessPoint, CSSettings.TagLastSession);
            
            CSSettings.AddOrUpdateSetting("NSEndpoint", lr.NSEndPoint, CSSettings.TagLastSession);
            CSSettings.AddOrUpdateSetting("CurrentChangeId", mCurrentChangeId, CSSettings.TagLastSession);

            TraceCounter.WOS_ACCOUNT_CAP = GetAccountCapFromLoginResult(lr);
            CSSettings.SetUInt32Value("CachedCap", TraceCounter.WOS_ACCOUNT_CAP, CSSettings.TagLastSession);

            try
            {
                // Serialises the user without default-valued members. Any failure is ignored, and
                // the previously stored object is left in place.
                string userstr = JsonConvert.SerializeObject(lr.User, Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
                if (!string.IsNullOrEmpty(userstr))
                {
                    CSSettings.AddOrUpdateSetting("CurrentUserObject", userstr, CSSettings.TagLastSession);
                }
            }
            catch (Exception)
            {
                
            }

            if (mAutoLogin)
            {
                // Uses AccessPoint, so the token is saved against the probed host when the switch
                // succeeded and against the default otherwise.
                WOSSecurity.SaveLoginToken(AccessPoint, SessionUserName, SessionToken);
            }
            TraceCounter.WOS_IS_OFFLINE_EX = false;
        }
        /// <summary>
        /// Clears the session fields and their settings. mUserName, both access points, and the
        /// stored NSEndpoint, backup, portal, LastAccessPoint and CurrentUserObject settings are
        /// kept.
        /// </summary>
        public static bool ResetCurrentLoginSession()
        {
            mCurrentSessionToken = null;
            mCurrentUser = null;
            mUserId = null;
            mCurrentChangeId = null;            
            mNSEndpoint = null;
            mBackupNSEndpoint = null;
            mFirstName = null;
            mLastName = null;
            TraceCounter.WOS_ACCOUNT_CAP = 3;

            CSSettings.DeleteSetting("GCloudUserId", CSSettings.TagLastSession);
            CSSettings.DeleteSetting("CurrentUser", CSSettings.TagLastSession);            
            CSSettings.DeleteSetting("CurrentUserFirstName", CSSettings.TagLastSession);
            CSSettings.DeleteSetting("CurrentUserLastName", CSSettings.TagLastSession);
            CSSettings.DeleteSetting("CurrentChangeId", CSSettings.TagLastSession);
            CSSettings.DeleteSetting("CachedCap", CSSettings.TagLastSession);

            WOSSecurity.DeleteLoginToken();
            ClientShellState = ClientState.unnknown;
            return true;
        }
        /// <summary>
        /// Starts at 3 and ORs in one bit for each flag that is set, and 0x80 is added in every
        /// case. Example: IsAdmin and HasStorage only give 3 | 0x10 | 0x20 | 0x80 = 0xB3.
        /// </summary>
        private static uint GetAccountCapFromLoginResult(user.LoginResult lr)
        {
            uint accountcap = 3;

            if (lr.User.MountCloudStorage)
                accountcap |= 0x8;

            if (lr.User.HasStorage)
                accountcap |= 0x10;

            if (lr.User.SnapshotBackup)
                accountcap |= 0x4;

            if (lr.User.DisableClientSideCache)
                accountcap |= 0x100;

            if (lr.User.DisableOfflineFolder)
                accountcap |= 0x4000;

            if (lr.User.IsAdmin)
                accountcap |= 0x20;

            if (lr.KeepCmdChannel)
                accountcap |= 0x400;

            if (lr.SupportSetLastModified)
                accountcap |= 0x800;

            if(lr.SupportFolderSetLastModified)
                accountcap |= 0x2000;
            
            if (lr.User.IsGuest)
                accountcap |= 0x200;
            
            if (lr.User.ForceVersioned)
                accountcap |= 0x1000;

            accountcap |= 0x80;

            return accountcap;
        }
        public static bool StartClientControl()
        {
            // A filter initialisation failure is traced and start-up goes on. Failures in the next
            // two calls are not caught and reach the caller.
            try
            {
                FileFilters.Initialize();
            }
            catch(Exception e)
            {
                GTrace.TraceException("[InitFilter]", e);
            }

            RecentItemsTable.Initialize();
            WOSUserSettings.Initialize("Default Backup Set");
                        
            return true;
        }
        /// <summary>
        /// Tears down in the reverse order of StartClientControl. The saved login token is deleted
        /// only when asked.
        /// </summary>
        public static void StopClientControl(bool DeleteToken)
        {
            WOSUserSettings.UnInitailize();
            RecentItemsTable.Uninitialize();
            FileFilters.UnInitialize();

            if(DeleteToken)
            {
                WOSSecurity.DeleteLoginToken();
            }
        }

        public static void AddSTAWorkItem(AsyncWorkItem WItem)
        {
            mSTAPool.AddTaskItem(WItem);
        }


        protected static AsynTaskPool mSTAPool = null;

        public static bool InitializeClientControl()
        {
            ClientShellState = ClientState.init_sys;
            // The single pool that every login worker and AddSTAWorkItem item goes through.
            // Queuing before this runs meets a null pool.
            mSTAPool = new AsynTaskPool(1);                    
            return true;
        }

        public static bool UninitializeControl()
        {
            return true;
        }
    }


}
