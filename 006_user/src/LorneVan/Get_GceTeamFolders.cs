/*
 * Lists the team folders of a tenant. It calls GetTeamFolders on a client configured with the
 * normalized ServerUrl and LoginToken, and each returned folder is written to the pipeline.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Get, "GceTeamFolders")]
    public class Get_GceTeamFolders : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public Guid TenantId;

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
            WriteObject(wcfClient.GetTeamFolders(TenantId), true);
        }
    }
}
