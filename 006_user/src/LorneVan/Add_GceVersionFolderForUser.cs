/*
 * Creates a folder named FolderName for one user. The user is identified by UserGuid, which is
 * parsed from text. The service client is set up with the normalized ServerUrl and LoginToken
 * before CreateVersionFolderForUser is called, and its result goes to the pipeline.
 */
using System;
using System.Management.Automation;
using System.Management;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Add, "GceVersionFolderForUser")]
    public class Add_GceVersionFolderForUser : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public string FolderName;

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

            Guid userGuid = Guid.Empty;
            // The result of TryParse is not checked. Malformed text leaves userGuid as Guid.Empty,
            // and the call is still made with that value.
            Guid.TryParse(UserGuid, out userGuid);

            WriteObject(wcfClient.CreateVersionFolderForUser(userGuid, FolderName), true);
        }
    }
}
