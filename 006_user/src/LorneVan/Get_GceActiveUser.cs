/*
 * Lists the active users of one domain. DomainID is passed unchanged as a string to EnumActiveUser
 * on a client set up with the normalized ServerUrl and LoginToken. Results are enumerated onto the
 * pipeline.
 */
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Get, "GceActiveUser")]
    public class Get_GceActiveUser : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string DomainID;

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
            // DomainID is not converted to a Guid here. Any format checking is left to the service
            // call.
            WriteObject(wcfClient.EnumActiveUser(DomainID), true);
        }
    }
}
