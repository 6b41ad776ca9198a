/*
 * Deletes a user through DeleteUserWithPurge. The PurgeStorage flag is passed along with the call.
 * UserGuid and the flag are sent on a client set up with the normalized ServerUrl and LoginToken.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Remove, "GceUserEx")]
    public class RemoveGceUserEx : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public Guid UserGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public bool PurgeStorage;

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

            WriteObject(wcfClient.DeleteUserWithPurge(UserGuid, PurgeStorage), true);
        }
    }
}
