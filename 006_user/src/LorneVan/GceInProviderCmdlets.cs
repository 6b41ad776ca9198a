/*
 * Registers a navigation provider whose drives log in to the service when created and keep the
 * session's credentials and token on the drive object. New-PSDrive's dynamic parameters supply
 * user name, password and server address; NewDrive logs in with them and returns a CloudDriveInfo,
 * or writes an error and returns null.
 */
namespace LorneVan
{
    using System;
    using System.Management.Automation;
    using System.Management.Automation.Provider;
    using System.Web;

    [CmdletProvider("CloudDriveProvider", ProviderCapabilities.None)]
    public class CloudDriveProvider : NavigationCmdletProvider
    {
        protected override object NewDriveDynamicParameters()
        {
            // A new instance on each call gives New-PSDrive the -Username, -Password and
            // -ServerURL parameters.
            return new CloudDriveParameters();
        }

        protected override PSDriveInfo NewDrive(PSDriveInfo drive)
        {
            CloudDriveParameters cloudDriveParams = this.DynamicParameters as CloudDriveParameters;

            if (drive == null)
            {
                WriteError(new ErrorRecord(new ArgumentNullException("drive"), "NullDrive", ErrorCategory.InvalidArgument, null));

                return null;
            }

            string username = cloudDriveParams.Username;
            string password = cloudDriveParams.Password;
            string serverUrl = cloudDriveParams.ServerURL;
            string strUserEndPoint = Common.NormalizeServerUrl(serverUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;

            try
            {
                user.LoginResult loginResult = glclcProxy.JsonLogin(username, password, null);

                // A failed login throws into the catch below, which reports an authentication
                // error and returns null, so no drive is created.
                if (!loginResult.Success)
                {
                    throw new Exception("Login Failed");
                }

                // The drive object copies the requested drive (PowerShell refuses a drive without
                // its provider). The normalised URL is kept, not the raw input.
                CloudDriveInfo cloud = new CloudDriveInfo(drive);
                cloud.Username = username;
                cloud.Password = password;
                cloud.ServerURL = strUserEndPoint;
                // The login result's Cookie becomes the drive's token.
                cloud.Token = loginResult.Cookie;

                return cloud;
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, "LoginException", ErrorCategory.AuthenticationError, null));

                return null;
            }
        }

        protected override bool IsValidPath(string path)
        {
            // Any non-empty path counts as valid; no format is checked.
            return !String.IsNullOrEmpty(path);
        }
    }

    public sealed class CloudDriveInfo : PSDriveInfo
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string ServerURL { get; set; }
        public string Token { get; set; }

        public CloudDriveInfo(PSDriveInfo drive)
            : base(drive)
        {

        }

        /// <summary>
        /// Builds on a fixed placeholder drive; the credential, address and token properties stay
        /// null until set.
        /// </summary>
        public CloudDriveInfo()
            : base(new PSDriveInfo("Dummy Drive", null, "root", "hello", null))
        {

        }
    }

    public class CloudDriveParameters
    {
        [Parameter]
        public string Username { get; set; }

        [Parameter]
        public string Password { get; set; }

        [Parameter]
        public string ServerURL { get; set; }
    }
}
