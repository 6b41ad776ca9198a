using System;
using System.Threading;
using macclientshell.ClientCore.ClientShellControl;
using PelleNex;
using user;

namespace macclientshell
{
    /// <summary>
    /// The start of the client. StartClient brings up the client core and the local web server
    /// (http://localhost:7654/, the /mmc/*.js endpoints and the web-UI command queue) and starts a
    /// login: with the saved token when no arguments are given, else with the arguments
    /// "server user password" (first login) or "server ticket". OnLoginDone, called by every login
    /// worker, saves the session and starts the drive engine, the backup sets and the SMB share.
    /// Settings of the host (environment): CLIENT_WEB_PORT, CLIENT_SMB_PORT (445), CLIENT_MOUNT
    /// (the folder where the share is mounted, read by the open-file scan).
    /// </summary>
    public static class MacClientShellControl
    {
        public static string HomeRootPath;
        public static string mMountShareLoc = "/Users/Shared/CloudDrive";
        public static readonly string ShareName = "CloudDrive";

        private static SMBServerHost mSMBServer = null;
        private static ManualResetEvent mLoginDone = new ManualResetEvent(false);
        private static bool mOnline = false;

        public static bool StartClient()
        {
            string[] args = Environment.GetCommandLineArgs();
            HomeRootPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            mMountShareLoc = Environment.GetEnvironmentVariable("CLIENT_MOUNT") ?? mMountShareLoc;

            BrandingMgr.Initialize();
            CSSettings.Initialize();
            WOSSettings.Initialize();
            ClientCtrl.InitializeClientControl();
            ClientCtrl.ClientVer = ClientOSEnv.ClientVersion;
            ClientCtrl.InstanceId = CSSettings.GetSingleSetting("InstanceId", CSSettings.TagLastSession);
            if (string.IsNullOrEmpty(ClientCtrl.InstanceId))
            {
                ClientCtrl.InstanceId = Guid.NewGuid().ToString();
                CSSettings.AddOrUpdateSetting("InstanceId", ClientCtrl.InstanceId, CSSettings.TagLastSession);
            }
            ClientCtrl.LoadSavedLoginSession();

            string port = Environment.GetEnvironmentVariable("CLIENT_WEB_PORT");
            if (!string.IsNullOrEmpty(port))
            {
                LocalWebServer.Port = int.Parse(port);
            }
            ClientDevicesMgr.Initialize();

            ClientCtrl.ClientShellState = ClientState.login;
            if (args.Length >= 4)
            {
                // first login: server, user, password
                ClientCtrl.DefaultAccessPoint = args[1];
                ClientCtrl.LoginMethod = LoginMethod.native;
                ClientCtrl.AddSTAWorkItem(new AsyncNativeLoginWorker(args[1], args[2], args[3]));
            }
            else if (args.Length == 3)
            {
                ClientCtrl.DefaultAccessPoint = args[1];
                if (!ClientCtrl.TicketLogin(args[1], args[2]))
                {
                    ClientCtrl.LastError = "Ticket already used";
                    ClientCtrl.ClientShellState = ClientState.login_failed;
                    GTrace.TraceE("[shell][login]" + ClientCtrl.LastError);
                    return false;
                }
            }
            else
            {
                SavedTokenInfo ti = WOSSecurity.GetSavedLoginToken();
                if (ti == null || string.IsNullOrEmpty(ti.Token))
                {
                    ClientCtrl.LastError = "No saved login; start with: server user password";
                    ClientCtrl.ClientShellState = ClientState.login_failed;
                    GTrace.TraceE("[shell][login]" + ClientCtrl.LastError);
                    return false;
                }
                ClientCtrl.DefaultAccessPoint = ti.AccessPoint;
                ClientCtrl.StartTokenLogin(ti);
            }

            mLoginDone.WaitOne();
            return mOnline;
        }

        /// <summary>
        /// lr is null when a token login threw; a failed login leaves the client offline with the
        /// reason in ClientCtrl.LastError.
        /// </summary>
        public static bool OnLoginDone(LoginResult lr)
        {
            ClientCtrl.LastLoginResult = lr;
            try
            {
                if (lr == null || !lr.Success)
                {
                    ClientCtrl.LastError = lr == null ? "Login failed" : lr.Reason;
                    ClientCtrl.ClientShellState = ClientState.login_failed;
                    GTrace.TraceE("[shell][login]failed:" + ClientCtrl.LastError);
                    WebUICmdCenter.SysTrayNotify("Login failed", ClientCtrl.LastError, false);
                    return false;
                }

                ClientCtrl.SaveLoginSession(lr);
                ClientCtrl.ClientShellState = ClientState.login_success;
                GTrace.TraceI("[shell][login]" + ClientCtrl.SessionUserName + "@" + ClientCtrl.AccessPoint);

                ClientCtrl.StartClientControl();
                BrandingMgr.LoadBrandingSettinsFromCoud(ClientCtrl.AccessPoint, "");
                ClientDevicesMgr.Start();
                // the backup sets start running with the backup manager
                BackupMgrInterface bm = ClientOSEnv.OSEnv.BackupManager;

                string smbport = Environment.GetEnvironmentVariable("CLIENT_SMB_PORT");
                mSMBServer = new SMBServerHost(new SMBConnectionEventHandler());
                mSMBServer.Start(ShareName, string.IsNullOrEmpty(smbport) ? SMBLibrary.Server.SMBServer.DirectTCPPort : int.Parse(smbport));

                ClientCtrl.ClientShellState = ClientState.system_online;
                mOnline = true;
                return true;
            }
            catch (Exception ex)
            {
                ClientCtrl.LastError = ex.Message;
                ClientCtrl.ClientShellState = ClientState.login_failed;
                GTrace.TraceException("[shell][login]", ex);
                return false;
            }
            finally
            {
                mLoginDone.Set();
            }
        }
    }
}
