/*
 * Assigns a user to a named zone. UserID is parsed strictly into a Guid and sent with ZoneName to
 * SetUserAssignedZone on a client configured with the normalized ServerUrl and LoginToken.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Set, "GceUserAssignedZone")]
    public class Set_GceUserAssignedZone : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserID;

        [Parameter(Position = 1, Mandatory = true)]
        public string ZoneName;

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

            // Guid.Parse throws on malformed UserID text, and ZoneName is passed unchanged.
            WriteObject(wcfClient.SetUserAssignedZone(Guid.Parse(UserID), ZoneName), true);
        }
    }
}
