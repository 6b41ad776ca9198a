/*
 * Stores a named value through the service. A new WcfClientLibGCE2 is pointed at the normalized
 * ServerUrl and given LoginToken, then Name and Value go to AddStorage.
 */
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Add, "GceUserStorage")]
    public class Add_GceUserStorage : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string Name;

        [Parameter(Position = 1, Mandatory = true)]
        public string Value;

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

            // Passing true makes PowerShell enumerate a collection result, so each element is
            // written to the pipeline as its own object.
            WriteObject(wcfClient.AddStorage(Name, Value), true);
        }
    }
}
