/*
 * Disables a single user. UserID is parsed strictly into a Guid and passed to DisableUser on a
 * client set up with the normalized ServerUrl and LoginToken.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Set, "GceDisableUser")]
    public class Set_GceDisableUser : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserID;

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

            // Guid.Parse throws on malformed UserID text, so the service is only reached with a
            // well-formed id.
            WriteObject(wcfClient.DisableUser(Guid.Parse(UserID)), true);
        }
    }
}
