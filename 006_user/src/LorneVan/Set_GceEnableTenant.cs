/*
 * Enables a tenant. TenantId is parsed strictly into a Guid and passed to EnableTenant on a client
 * configured with the normalized ServerUrl and LoginToken.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Set, "GceEnableTenant")]
    public class Set_GceEnableTenant : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantId;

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

            // Guid.Parse throws FormatException on text that is not a Guid, so an invalid TenantId
            // stops the command before any request is sent.
            WriteObject(wcfClient.EnableTenant(Guid.Parse(TenantId)), true);
        }
    }
}
