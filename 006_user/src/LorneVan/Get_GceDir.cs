/*
 * Lists the contents of a remote path. It calls Dir on a client configured with the normalized
 * ServerUrl and LoginToken, and writes each returned item to the pipeline.
 */
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Get, "GceDir")]
    public class Get_GceDir : PSCmdlet
    {
        /// <summary>
        /// AllowEmptyString lets "" pass the Mandatory check. An empty Path is accepted and
        /// forwarded to Dir as is, while null is still rejected.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true), AllowEmptyString]
        public string Path;

        /// <summary>
        /// Position 4 follows 0, so the second positional argument binds to LoginToken.
        /// </summary>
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
            WriteObject(wcfClient.Dir(Path), true);
        }
    }
}
