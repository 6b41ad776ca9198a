/*
 * Asks the service to disable DARE. Only LoginToken and an optional ServerUrl are needed to
 * configure the client before DisableDARE is called and its reply is written out.
 */
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Set, "GceDisableDARE")]
    public class Set_GceDisableDARE : PSCmdlet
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

            // DisableDARE takes no arguments, so the endpoint and token alone decide what is
            // affected.
            WriteObject(wcfClient.DisableDARE(), true);
        }
    }
}
