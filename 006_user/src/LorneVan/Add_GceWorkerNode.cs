/*
 * Registers a worker node with the service. It sends the node's name, its external and internal
 * URLs and the AllowMMC flag through JsonRegisterWorkerNode on a client configured with the
 * normalized ServerUrl and LoginToken.
 */
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Add, "GceWorkerNode")]
    public class Add_GceWorkerNode : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string NodeName;

        [Parameter(Position = 1, Mandatory = true)]
        public string ExternalUrl;

        [Parameter(Position = 2, Mandatory = true)]
        public string InternalUrl;

        /// <summary>
        /// AllowMMC is a mandatory bool, not a switch, so it must be given an explicit value in
        /// fourth position or by name.
        /// </summary>
        [Parameter(Position = 3, Mandatory = true)]
        public bool AllowMMC;

        [Parameter(Position = 4, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 5, Mandatory = false)]
        public string ServerUrl;
        protected override void ProcessRecord()
        {
            string endPointValue = Common.NormalizeServerUrl(ServerUrl);

            WcfClientLibGCE2 wcfClient = new WcfClientLibGCE2();
            wcfClient.UserEndPoint = endPointValue;
            wcfClient.x_glad_token = LoginToken;
            // All four node values are forwarded as given. The strings get no URL checking on this
            // side.
            WriteObject(wcfClient.JsonRegisterWorkerNode(NodeName, ExternalUrl, InternalUrl, AllowMMC), true);
        }
    }
}
