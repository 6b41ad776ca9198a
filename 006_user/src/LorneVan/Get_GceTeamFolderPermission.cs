/*
 * Reads the access entries of one team folder. It calls GetTeamFolderAcls with TeamFolderId on a
 * client set up with the normalized ServerUrl and LoginToken, and enumerates the result onto the
 * pipeline.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Get, "GceTeamFolderPermission")]
    public class Get_GceTeamFolderPermission : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public Guid TeamFolderId;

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
            WriteObject(wcfClient.GetTeamFolderAcls(TeamFolderId), true);
        }
    }
}
