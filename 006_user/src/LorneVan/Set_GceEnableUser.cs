/*
 * Enables a single user. UserID is parsed strictly into a Guid and sent to EnableUser on a client
 * set up with the normalized ServerUrl and LoginToken.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Set, "GceEnableUser")]
    public class Set_GceEnableUser : PSCmdlet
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

            // Guid.Parse makes a malformed UserID fail here with an exception, rather than
            // reaching the service as Guid.Empty.
            WriteObject(wcfClient.EnableUser(Guid.Parse(UserID)), true);
        }
    }
}
