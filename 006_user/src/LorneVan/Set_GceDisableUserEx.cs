/*
 * Disables a user and passes the DeleteShare flag in the same request. UserID is parsed into a
 * Guid and sent with the flag to DisableUserEx on a client configured with the normalized
 * ServerUrl and LoginToken.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Set, "GceDisableUserEx")]
    public class Set_GceDisableUserEx : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserID;

        [Parameter(Position = 1, Mandatory = true)]
        public bool DeleteShare;

        [Parameter(Position = 2, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string endPointValue = Common.NormalizeServerUrl(ServerUrl);

            WcfClientLibGCE2 wcfClient = new WcfClientLibGCE2();
            wcfClient.UserEndPoint = endPointValue;
            wcfClient.x_glad_token = LoginToken;

            // Guid.Parse throws on malformed UserID text, so the command errors out before
            // DisableUserEx is called.
            WriteObject(wcfClient.DisableUserEx(Guid.Parse(UserID), DeleteShare), true);
        }
    }
}
