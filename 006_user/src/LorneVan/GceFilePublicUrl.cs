/*
 * Asks the service to enable a public link for one cloud file path. It calls EnableFilePublicLink
 * on a client set up with the normalized ServerUrl and LoginToken, then writes the reply to the
 * pipeline.
 */
using System.Management.Automation;

namespace LorneVan
{
    /// <summary>
    /// The PowerShell command name, Get-GceFilePublicUrl, comes from this attribute and not from
    /// the class name.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GceFilePublicUrl")]
    public class GceFilePublicUrl : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string CloudFilePath;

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

            WriteObject(wcfClient.EnableFilePublicLink(CloudFilePath), true);
        }
    }
}
