/*
 * Sets a user's storage plan size in gigabytes. UserID is parsed into a Guid and sent with GBCount
 * to SetUserStoragePlanGB on a client configured with the normalized ServerUrl and LoginToken.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Set, "GceUserStoragePlanGB")]
    public class Set_GceUserStoragePlanGB : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserID;

        [Parameter(Position = 1, Mandatory = true)]
        public long GBCount;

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

            // Guid.Parse throws on malformed UserID text. GBCount is passed without any range
            // check here.
            WriteObject(wcfClient.SetUserStoragePlanGB(Guid.Parse(UserID), GBCount), true);
        }
    }
}
