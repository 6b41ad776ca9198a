/*
 * Checks a username and password against an Azure AD tenant for domains that enable it, as one
 * link of AuthenticationManager's chain. Disabled domains, and any failed Azure sign-in, answer
 * NOT_MY_JOB, so the chain moves on to the next authenticator. Missing users, or ones blocked,
 * deleted or without a stored password, get a final failure reason instead.
 */
using System;

using System.Diagnostics;
using System.DirectoryServices;


namespace user
{
    public class AzureADAuthenticator : GladAuthenticatorInterface
    {
        public LoginResult Login(string username, string password, ref DBUser dbUser)
        {
            LoginResult result = new LoginResult();

            if (dbUser == null)
            {
                result.Reason = "User doesn't exist";
                return result;
            }

            if (dbUser.IsActivated == false)
            {
                result.Reason = FAILED_REASON.BLOCKED_BY_ADMIN.ToString("f");
                return result;
            }

            if (dbUser.IsDeleted == true)
            {
                result.Reason = FAILED_REASON.ACCOUNT_ALREADY_DELETED.ToString("f");
                return result;
            }

            // A stored password is required even though Azure never checks it.
            if (string.IsNullOrEmpty(dbUser.Password))
            {
                result.Reason = FAILED_REASON.INTERNAL_ERROR.ToString("f");
                return result;
            }

            string AllowAuth = ClusterSettings.GetSingleUserSetting(dbUser.DomainId, "AllowAzureADAuth", "cluster_azuread");

            // Anything but "true", ignoring case, counts as disabled for this domain.
            if (string.IsNullOrEmpty(AllowAuth) == true || string.Compare(AllowAuth, "true", true) != 0)
            {
                result.Reason = FAILED_REASON.NOT_MY_JOB.ToString();
                return result;
            }
           
            result.Reason = "";

            result.Success = AzureADAuth(dbUser.DomainId, username, password);

            // A rejected Azure sign-in is reported as NOT_MY_JOB rather than a failure, so the
            // next authenticator, such as DefaultAuthenticator, can still check the password.
            if (result.Success == false)
            {
                result.Reason = FAILED_REASON.NOT_MY_JOB.ToString();
            }

            return result;
        }

        /// <summary>
        /// Needs both the tenant name and the client id from the domain's cluster_azuread settings.
        /// The obtained token is discarded, and only the success flag is used. Any exception counts
        /// as failure.
        /// </summary>
        private bool AzureADAuth(System.Guid DomainId, string username, string password)
        {
            try
            {
                string tenant = ClusterSettings.GetSingleUserSetting(DomainId, "AzureADDomainName", "cluster_azuread");
                string ClientId = ClusterSettings.GetSingleUserSetting(DomainId, "AzureADClientId", "cluster_azuread");

                if (string.IsNullOrEmpty(tenant) == true)
                {
                    System.Diagnostics.Trace.WriteLine("[AzureADAuthenticator]failed : missing tenant name");
                    return false;
                }
                if (string.IsNullOrEmpty(ClientId) == true)
                {
                    System.Diagnostics.Trace.WriteLine("[AzureADAuthenticator]failed : missing ClientId");
                    return false;
                }


                OAuthToken token;
                OAuthError err;

                MicrosoftOAuth obj = new MicrosoftOAuth(tenant, ClientId);

                bool result = obj.TryGetTokenByUsernameAndPassword(username, password, out token, out err);

                System.Diagnostics.Trace.WriteLine(string.Format("[AzureADAuthenticator]{0}, result '{1}'.", "AzureADAuth", result));

                return result;
            }
            catch (Exception e)
            { 
                System.Diagnostics.Trace.WriteLine("[AzureADAuthenticator]failed : " + e.Message);
                return false;
            }
        }

    }
}
