/*
 * Sets a tenant's Active Directory connection as the command Set-GceTenantActiveDirectory. It
 * parses TenantId into a Guid and configures the service client with the normalized ServerUrl and
 * LoginToken. It then sends the server, credentials, friendly domain, LDAPS and forest flags, and
 * optional scope OU through ConfigADForTenant.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    /// <summary>
    /// The command name comes from this attribute, so scripts call Set-GceTenantActiveDirectory
    /// rather than a name derived from the class.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "GceTenantActiveDirectory")]
    public class SetGCEConfigADForTenant : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantId;

        [Parameter(Position = 1, Mandatory = true)]
        public string Server;

        [Parameter(Position = 2, Mandatory = true)]
        public string User;

        [Parameter(Position = 3, Mandatory = true)]
        public string Password;

        [Parameter(Position = 4, Mandatory = true)]
        public string FriendlyDomain;

        [Parameter(Position = 5, Mandatory = true)]
        public bool UseLDAPS;

        [Parameter(Position = 6, Mandatory = true)]
        public bool IsForest;

        [Parameter(Position = 7, Mandatory = false)]
        public string ScopeOU;

        [Parameter(Position = 8, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 9, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string endPointValue = Common.NormalizeServerUrl(ServerUrl);

            WcfClientLibGCE2 wcfClient = new WcfClientLibGCE2();
            wcfClient.UserEndPoint = endPointValue;
            wcfClient.x_glad_token = LoginToken;

            Guid TenantGuid = Guid.Empty;
            // The result of TryParse is ignored. A TenantId that does not parse is sent as
            // Guid.Empty.
            Guid.TryParse(TenantId, out TenantGuid);

            // ScopeOU comes before IsForest in this call, the reverse of their parameter
            // positions. The argument order follows ConfigADForTenant, not the cmdlet's positions.
            WriteObject(wcfClient.ConfigADForTenant(TenantGuid, Server, User, Password, FriendlyDomain, UseLDAPS,
                ScopeOU, IsForest), true);
        }
    }
}
