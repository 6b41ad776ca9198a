/*
 * Holds five cmdlets for a tenant's team folders: they add and remove a folder, add and remove a
 * user's access entry, and list the entries. Each ProcessRecord follows the same path. It
 * normalizes ServerUrl, creates a fresh WcfClientLibGCE2 with that endpoint and LoginToken, and
 * parses the text ids with Guid.TryParse. It then makes one service call and enumerates the result
 * onto the pipeline. The folder is always named by tenant plus TeamFolderName, so the name is what
 * ties these commands to one folder.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace LorneVan
{
    /// <summary>
    /// Add-GceTenantTeamFolder creates a folder. It takes three mandatory bools that are passed
    /// straight to CreateTeamFolderForTenant.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "GceTenantTeamFolder")]
    public class AddGceTeamFolderForTenant : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantId;

        [Parameter(Position = 1, Mandatory = true)]
        public string TeamFolderName;

        [Parameter(Position = 2, Mandatory = true)]
        public bool DisableShare;

        [Parameter(Position = 3, Mandatory = true)]
        public bool DisableCache;

        [Parameter(Position = 4, Mandatory = true)]
        public bool EnableCifs;

        /// <summary>
        /// Positions jump from 4 to 6. Positional binding follows order only, so the sixth
        /// positional argument binds to LoginToken.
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

            Guid tenantGuid = Guid.Empty;
            // The result of TryParse is ignored. A TenantId that does not parse is sent as
            // Guid.Empty.
            Guid.TryParse(TenantId, out tenantGuid);

            // The flags are passed in the same order as their parameter positions: DisableShare,
            // DisableCache, EnableCifs.
            WriteObject(wcfClient.CreateTeamFolderForTenant(tenantGuid, TeamFolderName, DisableShare, DisableCache, EnableCifs), true);
        }
    }

    /// <summary>
    /// Remove-GceTenantTeamFolder deletes a folder. The folder is found by tenant and name, not by
    /// a folder Guid.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "GceTenantTeamFolder")]
    public class RemoveGceTeamFolderForTenant : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantId;

        [Parameter(Position = 1, Mandatory = true)]
        public string TeamFolderName;

        /// <summary>
        /// Position 6 follows 1, so the third positional argument binds to LoginToken.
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

            Guid tenantGuid = Guid.Empty;
            // As in the other cmdlets here, malformed TenantId text becomes Guid.Empty instead of
            // raising an error.
            Guid.TryParse(TenantId, out tenantGuid);

            WriteObject(wcfClient.DeleteTeamFolderForTenant(tenantGuid, TeamFolderName), true);
        }
    }

    /// <summary>
    /// Add-GceTenantTeamFolderUser grants one user access to a named tenant folder. It passes
    /// Owner, CanRead and CanWrite as separate mandatory bools.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "GceTenantTeamFolderUser")]
    public class AddGceTeamFolderACLForTenant : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantId;

        [Parameter(Position = 1, Mandatory = true)]
        public string TeamFolderName;

        [Parameter(Position = 2, Mandatory = true)]
        public string UserGuid;

        /// <summary>
        /// The three permission flags are independent bools. Each one must be given explicitly, for
        /// example $false, $true, $true for read and write without ownership.
        /// </summary>
        [Parameter(Position = 3, Mandatory = true)]
        public bool Owner;

        [Parameter(Position = 4, Mandatory = true)]
        public bool CanRead;

        [Parameter(Position = 5, Mandatory = true)]
        public bool CanWrite;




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

            Guid tenantGuid = Guid.Empty;
            // Both ids go through TryParse with the result ignored. If either fails to parse, it
            // is sent as Guid.Empty while the other keeps its value.
            Guid.TryParse(TenantId, out tenantGuid);


            Guid userGuid = Guid.Empty;
            Guid.TryParse(UserGuid, out userGuid);
            // The permission flags are forwarded in parameter order: Owner, CanRead, CanWrite.
            WriteObject(wcfClient.AddTeamFolderAclForTenant(tenantGuid, TeamFolderName, userGuid, Owner, CanRead, CanWrite), true);
        }
    }

    /// <summary>
    /// Remove-GceTenantTeamFolderUser removes one user's entry from a named folder. It identifies
    /// the entry by tenant Guid, folder name and user Guid.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "GceTenantTeamFolderUser")]
    public class RemoveGceTeamFolderACLForTenant : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantId;

        [Parameter(Position = 1, Mandatory = true)]
        public string TeamFolderName;

        [Parameter(Position = 2, Mandatory = true)]
        public string UserGuid;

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

            Guid tenantGuid = Guid.Empty;
            Guid.TryParse(TenantId, out tenantGuid);


            Guid userGuid = Guid.Empty;
            // A UserGuid that does not parse becomes Guid.Empty, and that value is sent to the
            // service.
            Guid.TryParse(UserGuid, out userGuid);

            WriteObject(wcfClient.DeleteTeamFolderAclForTenant(tenantGuid, TeamFolderName, userGuid), true);
        }
    }

    /// <summary>
    /// Get-GceTenantTeamFolderUsers lists the access entries of one named folder in a tenant. Each
    /// entry is written as a separate pipeline object.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GceTenantTeamFolderUsers")]
    public class GetGceTeamFolderACLForTenant : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantId;

        [Parameter(Position = 1, Mandatory = true)]
        public string TeamFolderName;



        /// <summary>
        /// With positions 0, 1 and 6, the third positional argument binds to LoginToken.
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

            Guid tenantGuid = Guid.Empty;
            // The result of TryParse is ignored, so an unparsable TenantId is queried as
            // Guid.Empty.
            Guid.TryParse(TenantId, out tenantGuid);


            WriteObject(wcfClient.GetTeamFolderAclsForTenant(tenantGuid, TeamFolderName), true);
        }
    }
}
