/*
 * Reads node performance data from the service. It needs only LoginToken and an optional ServerUrl
 * to set up the client before calling GetNodePerformance.
 */
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Get, "GceNodePerformance")]
    public class Get_GceNodePerformance : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 1, Mandatory = false)]
        public string ServerUrl;
        protected override void ProcessRecord()
        {
            string endPointValue = Common.NormalizeServerUrl(ServerUrl);

            WcfClientLibGCE2 wcfClient = new WcfClientLibGCE2();
            wcfClient.UserEndPoint = endPointValue;
            wcfClient.x_glad_token = LoginToken;
            // The call takes no arguments. Which data comes back depends only on the endpoint and
            // the token.
            WriteObject(wcfClient.GetNodePerformance(), true);
        }
    }
}
