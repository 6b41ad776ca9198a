/*
 * Updates a user's storage configuration. UserID is parsed into a Guid, and the StorageConfigure
 * string is sent as is to UpdateUserStorageConfig on a client set up with the normalized ServerUrl
 * and LoginToken.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Set, "GceUserStorageConfig")]
    public class Set_GceUserStorageConfig : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserID;

        [Parameter(Position = 1, Mandatory = true)]
        public string StorageConfigure;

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

            // Guid.Parse makes a malformed UserID throw FormatException before the update is sent.
            WriteObject(wcfClient.UpdateUserStorageConfig(Guid.Parse(UserID), StorageConfigure), true);
        }
    }
}
