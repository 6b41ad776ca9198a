/*
 * Removes a stored entry by name. Name goes to RemoveStorage on a client configured with the
 * normalized ServerUrl and LoginToken, and the reply is enumerated onto the pipeline.
 */
using System.Collections.Generic;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Remove, "GceUserStorage")]
    public class Remove_GceUserStorage : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string Name;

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

            // Only the name is sent. Unlike Add-GceUserStorage, no value parameter is needed.
            WriteObject(wcfClient.RemoveStorage(Name), true);
        }
    }
}
