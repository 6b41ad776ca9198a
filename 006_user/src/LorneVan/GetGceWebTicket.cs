using System;
using System.Management.Automation;

namespace LorneVan
{
    /// <summary>
    /// Cmdlet Get-GceWebTicket.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GceWebTicket")]
    public class GetGceWebTicket : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string Uri;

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

            // This swaps a service path in Uri for the management page path, for example the suffix
            // "/namespace/n.svc/" becomes "/management/webapppage.aspx". A Uri without that
            // segment passes through unchanged.
            string normalizedUri = Uri.Replace("/namespace/n.svc/", "/management/webapppage.aspx");

            WriteObject(wcfClient.GetWebRawTicket(normalizedUri), true);
        }
    }
}
