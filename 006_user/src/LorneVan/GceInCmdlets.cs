/*
 * Exposes PowerShell cmdlets that each forward one call to a remote service through a
 * WcfClientLibGCE2 proxy and write its result to the pipeline. Every cmdlet except
 * Get-GceClientHello takes the same path in ProcessRecord. The optional ServerUrl goes through
 * Common.NormalizeServerUrl and a fresh proxy gets that endpoint. For calls other than the hello
 * and login ones, the LoginToken is then copied into x_glad_token before the service method runs.
 * No proxy or state is kept between invocations, so each call carries its own endpoint and token,
 * and results written with enumeration reach the pipeline one item at a time when they are
 * collections.
 */
namespace LorneVan
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Management.Automation;
    using System.Security.AccessControl;
    using System.Security.Principal;

    // --------------------------------------------------------------------
    // Cmdlets for Cloud Drive 
    // --------------------------------------------------------------------

    // -------------------------------------------------------------------- test server api

    [Cmdlet(VerbsCommon.Get, "GceClientHello")]
    public class Get_GceClientHello : PSCmdlet
    {
        /// <summary>
        /// Optional; when omitted or empty, the greeting is written without a suffix.
        /// </summary>
        [Parameter(Position = 0, Mandatory = false)]
        public string EchoString;

        protected override void ProcessRecord()
        {
            // Null and empty are treated alike and both give the bare greeting. With -EchoString
            // World the else branch writes "Hello, World".
            if (String.IsNullOrEmpty(EchoString) == true)
            {
                WriteObject("Hello");
            }
            else
            {
                // Enumeration is requested, but PowerShell does not enumerate a string, so exactly
                // one object is written.
                WriteObject("Hello, " + EchoString, true);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "GceServerHello")]
    public class Get_GceServerHello : PSCmdlet
    {
        /// <summary>
        /// Position 0 here, unlike the other cmdlets, because it is the only parameter.
        /// </summary>
        [Parameter(Position = 0, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            // The value is passed through even when the parameter was omitted and is null; what
            // address results then is up to NormalizeServerUrl.
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            // Written without enumeration, so whatever HelloWorld returns reaches the pipeline as
            // a single object.
            WriteObject(glclcProxy.HelloWorld());
        }
    }

    // -------------------------------------------------------------------- user-tenant api

    // Get login result
    [Cmdlet(VerbsCommon.Get, "GceLogin")]
    public class Get_GceLogin : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserName;

        [Parameter(Position = 1, Mandatory = true)]
        public string Password;

        [Parameter(Position = 2, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            // No token is set on this proxy, since login is the call that produces one; the
            // provider's NewDrive stores the login result's Cookie as its token.
            glclcProxy.UserEndPoint = strUserEndPoint;

            // Passing null as the third argument is the only difference from Get-GceLoginEx, which
            // puts its CompanyId in that slot.
            WriteObject(glclcProxy.JsonLogin(this.UserName, this.Password, null), true);
        }
    }

    // Get login result
    [Cmdlet(VerbsCommon.Get, "GceLoginEx")]
    public class Get_GceLoginEx : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserName;

        [Parameter(Position = 1, Mandatory = true)]
        public string Password;

        /// <summary>
        /// Mandatory here, so PowerShell rejects a missing or empty value before ProcessRecord
        /// runs; Get-GceLogin is the way to send null instead.
        /// </summary>
        [Parameter(Position = 2, Mandatory = true)]
        public string CompanyId;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;

            WriteObject(glclcProxy.JsonLogin(this.UserName, this.Password, this.CompanyId), true);
        }
    }

    // Get a user by user guid : admin
    [Cmdlet(VerbsCommon.Get, "GceUserInfo")]
    public class Get_GceUserInfo : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserGuid;

        /// <summary>
        /// Mandatory string parameters reject null and empty strings at binding, so an empty token
        /// fails before any request is built.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 2, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;

            // The token must be set before the query call, because the proxy is new and nothing
            // else supplies it.
            glclcProxy.x_glad_token = this.LoginToken;
            // new Guid throws FormatException on malformed text, so a bad UserGuid stops the
            // cmdlet before any request is sent.
            WriteObject(glclcProxy.JsonQueryUserInformation(new Guid(this.UserGuid)), true);
        }
    }

    // Get a user by email address : admin
    [Cmdlet(VerbsCommon.Get, "GceUserInfoByEmail")]
    public class Get_GceUserInfoByEmail : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string Email;

        [Parameter(Position = 1, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 2, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            // Copying to locals changes nothing; the values reach the proxy unchanged.
            string userEmail = this.Email;
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // The email is sent as typed, with no local format check.
            WriteObject(glclcProxy.JsonQueryUserByEmail(userEmail), true);
        }
    }

    // Enum tenants : staff
    [Cmdlet(VerbsCommon.Get, "GceTenants")]
    public class Get_GceTenants : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 1, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // EnumTenants takes no filter argument; which tenants come back is decided by the
            // service for this token.
            WriteObject(glclcProxy.EnumTenants(), true);
        }
    }

    // Enum users by tenant
    [Cmdlet(VerbsCommon.Get, "GceTenantUsers")]
    public class Get_GceTenantUsers : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 2, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // TenantGuid is passed as a string here rather than parsed into a Guid as in the other
            // tenant cmdlets, so a malformed value reaches the service instead of failing locally.
            WriteObject(glclcProxy.EnumTenantUser(TenantGuid), true);
        }
    }

    // Enum guest users by tenant
    [Cmdlet(VerbsCommon.Get, "GceTenantGuestUsers")]
    public class Get_GceTenantGuestUsers : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 2, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;
            // Setting x_glad_guest to "1" is the only difference from Get-GceTenantUsers: the same
            // EnumTenantUser call is made on a proxy carrying this extra value.
            glclcProxy.x_glad_guest = "1";

            WriteObject(glclcProxy.EnumTenantUser(this.TenantGuid), true);
        }
    }

    // Get tenant by id : staff, tenant admin
    [Cmdlet(VerbsCommon.Get, "GceTenantInfo")]
    public class Get_GceTenantInfo : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 2, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // A malformed TenantGuid throws FormatException while the argument is built, before
            // GetTenant is called.
            WriteObject(glclcProxy.GetTenant(new Guid(this.TenantGuid)), true);
        }
    }

    // Set user name : admin
    [Cmdlet(VerbsCommon.Set, "GceUserName")]
    public class Set_GceUserName : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public string FirstName;

        [Parameter(Position = 2, Mandatory = true)]
        public string LastName;

        [Parameter(Position = 3, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 4, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // Both name parts are mandatory and therefore non-empty; the whole name is sent in one
            // call.
            WriteObject(glclcProxy.ChangeUserName(new Guid(this.UserGuid), this.FirstName, this.LastName), true);
        }
    }

    // Set user plan : admin
    [Cmdlet(VerbsCommon.Set, "GceTenantUserPlan")]
    public class Set_GceTenantUserPlan : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        /// <summary>
        /// Bound as int, so PowerShell converts the argument, for example "25" to 25, and rejects
        /// non-numeric text before ProcessRecord runs.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public int UserPlan;

        [Parameter(Position = 2, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            WriteObject(glclcProxy.SetTenantUserPlan(new Guid(this.TenantGuid), this.UserPlan), true);
        }
    }

    // Set storage plan : admin
    [Cmdlet(VerbsCommon.Set, "GceTenantStoragePlan")]
    public class Set_GceTenantStoragePlan : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        /// <summary>
        /// Whole gigabytes as an int, passed unchanged to SetTenantStoragePlanGB.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public int StoragePlanInGB;

        [Parameter(Position = 2, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            WriteObject(glclcProxy.SetTenantStoragePlanGB(new Guid(this.TenantGuid), this.StoragePlanInGB), true);
        }
    }

    // Set admin email of tenant : staff
    [Cmdlet(VerbsCommon.Set, "GceTenantAdminEmail")]
    public class Set_GceTenantAdminEmail : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        /// <summary>
        /// Sent as given; no local check on the address format.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public string AdminEmail;

        [Parameter(Position = 2, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            WriteObject(glclcProxy.UpdateTenantAdminEmail(new Guid(TenantGuid), this.AdminEmail), true);
        }
    }

    // Create a user in tenant : admin
    [Cmdlet(VerbsCommon.New, "GceUser")]
    public class New_GceUser : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public string FirstName;
        [Parameter(Position = 2, Mandatory = true)]
        public string LastName;

        [Parameter(Position = 3, Mandatory = true)]
        public string Email;

        [Parameter(Position = 4, Mandatory = true)]
        public string Password;

        /// <summary>
        /// A long, unlike the int plan values of the tenant cmdlets; passed unchanged to
        /// CreateNativeUser.
        /// </summary>
        [Parameter(Position = 5, Mandatory = true)]
        public long StorageQuotaInGB;

        /// <summary>
        /// The bool parameters are all mandatory, so each must be given explicitly, for example
        /// -CreateDefaultDirectory $true.
        /// </summary>
        [Parameter(Position = 6, Mandatory = true)]
        public bool CreateDefaultDirectory;

        [Parameter(Position = 7, Mandatory = true)]
        public bool ForceVersionedRootFolder;

        [Parameter(Position = 8, Mandatory = true)]
        public bool EnableOfflineFromRoot;

        [Parameter(Position = 9, Mandatory = true)]
        public bool SendWelcomeEmail;

        [Parameter(Position = 10, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 11, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // Argument order differs from parameter positions: CreateDefaultDirectory goes before
            // StorageQuotaInGB here, so any change to the parameters must keep this call's mapping
            // rather than follow the positions.
            WriteObject(glclcProxy.CreateNativeUser(new Guid(this.TenantGuid), this.FirstName, this.LastName, this.Email, this.Password, this.CreateDefaultDirectory, this.StorageQuotaInGB, this.ForceVersionedRootFolder, this.EnableOfflineFromRoot, this.SendWelcomeEmail), true);
        }
    }

    // Reset a user password : admin
    [Cmdlet(VerbsCommon.Reset, "GceUserPassword")]
    public class Reset_GceUserPassword : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserEmail;

        [Parameter(Position = 1, Mandatory = true)]
        public string Password;

        [Parameter(Position = 2, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // The user is chosen by email, not by Guid as in Remove-GceUser; the new password is
            // sent as given.
            WriteObject(glclcProxy.ResetUserPassword(UserEmail, this.Password), true);
        }
    }

    // Remove a user : admin
    [Cmdlet(VerbsCommon.Remove, "GceUser")]
    public class Remove_GceUser : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserGuid;

        /// <summary>
        /// Mandatory bool forwarded as DeleteUser's second argument; it must be given as $true or
        /// $false.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public bool PurgeStorage;

        [Parameter(Position = 2, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // Guid parsing happens first, so a malformed UserGuid throws before DeleteUser is
            // reached.
            WriteObject(glclcProxy.DeleteUser(new Guid(this.UserGuid), this.PurgeStorage), true);
        }
    }

    // Remove a tenant : staff
    [Cmdlet(VerbsCommon.Remove, "GceTenant")]
    public class Remove_GceTenant : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 2, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            WriteObject(glclcProxy.DeleteTenant(new Guid(this.TenantGuid)), true);
        }
    }

    // Set a tenant admin rights : staff
    [Cmdlet(VerbsCommon.Set, "GceTenantAdminRights")]
    public class Set_GceTenantAdminRights : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public bool TeamAttachExternalStorage;

        [Parameter(Position = 2, Mandatory = true)]
        public bool TeamEditLDAPSetting;

        [Parameter(Position = 3, Mandatory = true)]
        public bool TeamViewGroupPolicy;

        [Parameter(Position = 4, Mandatory = true)]
        public bool TeamEditAdminInfo;

        [Parameter(Position = 5, Mandatory = true)]
        public bool TeamEditBranding;

        [Parameter(Position = 6, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 7, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // The five rights are passed in their parameter order; the Ex variant below adds
            // ForceVersioned and AllowGuest after them.
            WriteObject(glclcProxy.SetTenantAdminRights(new Guid(this.TenantGuid), this.TeamAttachExternalStorage, this.TeamEditLDAPSetting, this.TeamViewGroupPolicy, this.TeamEditAdminInfo, this.TeamEditBranding), true);
        }
    }

    // Set a tenant admin rights : staff
    [Cmdlet(VerbsCommon.Set, "GceTenantAdminRightsEx")]
    public class Set_GceTenantAdminRightsEx : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        [Parameter(Position = 1, Mandatory = true)]
        public bool TeamAttachExternalStorage;

        [Parameter(Position = 2, Mandatory = true)]
        public bool TeamEditLDAPSetting;

        [Parameter(Position = 3, Mandatory = true)]
        public bool TeamViewGroupPolicy;

        [Parameter(Position = 4, Mandatory = true)]
        public bool TeamEditAdminInfo;

        [Parameter(Position = 5, Mandatory = true)]
        public bool TeamEditBranding;

        [Parameter(Position = 6, Mandatory = true)]
        public bool ForceVersioned;

        [Parameter(Position = 7, Mandatory = true)]
        public bool AllowGuest;

        [Parameter(Position = 8, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 9, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // Same argument order as Set-GceTenantAdminRights, followed by the two extra flags.
            WriteObject(glclcProxy.SetTenantAdminRightsEx(new Guid(TenantGuid), TeamAttachExternalStorage, TeamEditLDAPSetting, TeamViewGroupPolicy, TeamEditAdminInfo, TeamEditBranding, ForceVersioned, AllowGuest), true);
        }
    }

    // Set tenant expiration time : staff
    [Cmdlet(VerbsCommon.Set, "GceTenantExpirationTime")]
    public class Set_GceTenantExpirationTime : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        /// <summary>
        /// Kept as text and sent without parsing, so its format is checked only by the service.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public string ExpirationTime;

        [Parameter(Position = 2, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            WriteObject(glclcProxy.SetTenantExpirationTime(new Guid(TenantGuid), this.ExpirationTime), true);
        }
    }

    // Set tenant storage config : global admin only
    [Cmdlet(VerbsCommon.Set, "GceTenantStorageConfig")]
    public class Set_GceTenantStorageConfig : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string TenantGuid;

        /// <summary>
        /// Sent as given; unlike New-GceTenant, the word DEFAULT is not translated here.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public string StorageConfig;

        [Parameter(Position = 2, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            WriteObject(glclcProxy.SetTenantStorageConfig(new Guid(TenantGuid), StorageConfig), true);
        }
    }

    // Create a new tenant : staff
    [Cmdlet(VerbsCommon.New, "GceTenant")]
    public class New_GceTenant : PSCmdlet
    {
        /// <summary>
        /// The one optional data parameter of this cmdlet: when omitted, CreateTenant receives null
        /// for the organisation name.
        /// </summary>
        [Parameter(Position = 0, Mandatory = false)]
        public string OrgName;

        [Parameter(Position = 1, Mandatory = true)]
        public string FirstName;

        [Parameter(Position = 2, Mandatory = true)]
        public string LastName;

        [Parameter(Position = 3, Mandatory = true)]
        public string AdminEmail;

        [Parameter(Position = 4, Mandatory = true)]
        public string AdminPassword;

        [Parameter(Position = 5, Mandatory = true)]
        public int UserPlan;

        [Parameter(Position = 6, Mandatory = true)]
        public int StoragePlan;

        [Parameter(Position = 7, Mandatory = true)]
        public string ExpirationTime;

        /// <summary>
        /// Mandatory, so it cannot be empty at binding; passing DEFAULT is how an empty value
        /// reaches CreateTenant.
        /// </summary>
        [Parameter(Position = 8, Mandatory = true)]
        public string StorageConfigure;

        [Parameter(Position = 9, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 10, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // A case-insensitive match on DEFAULT replaces the value with an empty string before
            // the call: "Default" upper-cases to "DEFAULT" and becomes "", while any other text
            // goes through unchanged. The empty check keeps ToUpper away from null.
            if (!String.IsNullOrEmpty(this.StorageConfigure) && this.StorageConfigure.ToUpper() == "DEFAULT")
            {
                this.StorageConfigure = "";
            }
            WriteObject(glclcProxy.CreateTenant(this.OrgName, this.FirstName, this.LastName, this.AdminEmail, this.AdminPassword, this.UserPlan, this.StoragePlan, this.ExpirationTime, this.StorageConfigure), true);
        }
    }

    // Add an AD user named userUPN, using the specified storage config
    [Cmdlet(VerbsCommon.Add, "GceAdUserByUPN")]
    public class Add_GceAdUserByUPN : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserUPN;

        [Parameter(Position = 1, Mandatory = true)]
        public int StoragePlan;

        /// <summary>
        /// Mandatory without AllowEmptyString, so an empty config is rejected at binding; the Ex
        /// variant below permits it.
        /// </summary>
        [Parameter(Position = 2, Mandatory = true)]
        public string StorageConfigure;

        [Parameter(Position = 3, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 4, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // The UPN, plan and storage config go unchanged to ImportAdUserByUPN.
            WriteObject(glclcProxy.ImportAdUserByUPN(this.UserUPN, this.StoragePlan, this.StorageConfigure), true);
        }
    }

    // Add an AD user named userUPN, using the specified storage config
    [Cmdlet(VerbsCommon.Add, "GceAdUserByUPNEx")]
    public class Add_GceAdUserByUPNEx : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserUPN;

        [Parameter(Position = 1, Mandatory = true)]
        public int StoragePlan;

        [Parameter(Position = 2, Mandatory = true)]
        public bool ForceVersioned;

        [Parameter(Position = 3, Mandatory = true)]
        public bool EnableOffline;

        /// <summary>
        /// AllowEmptyString lets "" through the mandatory check, so this cmdlet can send an empty
        /// storage config, which Add-GceAdUserByUPN cannot.
        /// </summary>
        [Parameter(Position = 4, Mandatory = true)]
        [AllowEmptyString]
        public string StorageConfigure;

        [Parameter(Position = 5, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 6, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // Argument order differs from parameter positions: StorageConfigure comes before the
            // two flags in this call.
            WriteObject(glclcProxy.ImportAdUserByUPNEx(this.UserUPN, this.StoragePlan, this.StorageConfigure, this.ForceVersioned, this.EnableOffline), true);
        }
    }

    // Add an AD user named userUPN, using the LDAP home drive as storage
    [Cmdlet(VerbsCommon.Add, "GceAdUserByUPNWithHomeDirectory")]
    public class Add_GceAdUserByUPNWithHomeDirectory : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string UserUPN;

        [Parameter(Position = 1, Mandatory = true)]
        public bool EnableOffline;

        [Parameter(Position = 2, Mandatory = true)]
        public string LoginToken;

        [Parameter(Position = 3, Mandatory = false)]
        public string ServerUrl;

        protected override void ProcessRecord()
        {
            string loginToken = this.LoginToken;
            string strUserEndPoint = Common.NormalizeServerUrl(this.ServerUrl);
            WcfClientLibGCE2 glclcProxy = new WcfClientLibGCE2();
            glclcProxy.UserEndPoint = strUserEndPoint;
            glclcProxy.x_glad_token = loginToken;

            // This is Add-GceAdUserByUPNEx with fixed values: storage config "LDAPHomeDrive", plan
            // 0 and no forced versioning; only the UPN and EnableOffline come from the caller.
            string StorageConfigure = "LDAPHomeDrive";
            int StoragePlan = 0;
            bool ForceVersioned = false;
            WriteObject(glclcProxy.ImportAdUserByUPNEx(this.UserUPN, StoragePlan, StorageConfigure, ForceVersioned, this.EnableOffline), true);
        }
    }
}
