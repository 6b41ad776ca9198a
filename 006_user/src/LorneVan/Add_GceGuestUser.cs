/*
 * Creates a guest user in a domain through the service client. ProcessRecord builds the endpoint
 * from the optional ServerUrl and configures a new WcfClientLibGCE2 with it and LoginToken. It
 * turns DomainId into a Guid, calls CreateGuestUser with the user's details, and writes the reply
 * to the pipeline.
 */
using System;
using System.Management.Automation;

namespace LorneVan
{
    [Cmdlet(VerbsCommon.Add, "GceGuestUser")]
    public class Add_GceGuestUser : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string DomainId;

        [Parameter(Position = 1, Mandatory = true)]
        public string FirstName;

        [Parameter(Position = 2, Mandatory = true)]
        public string LastName;

        [Parameter(Position = 3, Mandatory = true)]
        public string Email;

        [Parameter(Position = 4, Mandatory = true)]
        public string Password;

        /// <summary>
        /// SendWelcomEmail is a mandatory bool rather than a switch, so callers must give it a
        /// value such as $true or $false.
        /// </summary>
        [Parameter(Position = 5, Mandatory = true)]
        public bool SendWelcomEmail;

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

            Guid domainUID = Guid.Empty;
            // The result of TryParse is ignored. If DomainId is not a valid Guid, domainUID stays
            // Guid.Empty and that value is sent to the service.
            Guid.TryParse(DomainId, out domainUID);

            WriteObject(wcfClient.CreateGuestUser(domainUID, FirstName, LastName, Email, Password, SendWelcomEmail), true);
        }
    }
}
