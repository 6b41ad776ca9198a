/*
 * Looks up one group by its id. GroupId is passed as text, with no Guid conversion, to
 * GetTallanorGroupById on a client configured with the normalized ServerUrl and LoginToken.
 */
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Get, "GceGroupInfoById")]
    public class GetGceGroupInfoById : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string GroupId;


        /// <summary>
        /// Positions only set an order and need not be consecutive. The second positional argument
        /// therefore binds to LoginToken, and the third binds to ServerUrl.
        /// </summary>
        [Parameter(Position = 6, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 7, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string endPointValue = Common.NormalizeServerUrl(ServerUrl);

            WcfClientLibGCE2 wcfClient = new WcfClientLibGCE2();
            wcfClient.UserEndPoint = endPointValue;
            wcfClient.x_glad_token = LoginToken;
            WriteObject(wcfClient.GetTallanorGroupById(GroupId), true);
        }

    }
}
