/*
 * Asks the service to enable DARE using a password. Password is passed as a plain string to
 * EnableDARE on a client set up with the normalized ServerUrl and LoginToken.
 */
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Set, "GceEnableDARE")]
    public class Set_GceEnableDARE : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string Password;

        [Parameter(Position = 1, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 2, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string endPointValue = Common.NormalizeServerUrl(ServerUrl);

            WcfClientLibGCE2 wcfClient = new WcfClientLibGCE2();
            wcfClient.UserEndPoint = endPointValue;
            wcfClient.x_glad_token = LoginToken;

            // The password is forwarded exactly as bound, with no trimming or transformation on
            // this side.
            WriteObject(wcfClient.EnableDARE(Password), true);
        }
    }
}
