using System;

namespace user
{
    /// <summary>
    /// Signs in users of a remote Active Directory, whose password the server agent keeps as
    /// "ADS:domain:MD5 hash" (see the web service's user registration).
    /// </summary>
    public class RemoteADAuthenticator : GladAuthenticatorInterface
    {
        public LoginResult Login(string username, string password, ref DBUser dbUser)
        {
            LoginResult result = new LoginResult();
            result.Reason = FAILED_REASON.NOT_MY_JOB.ToString();
            if (dbUser == null || string.IsNullOrEmpty(dbUser.Password) || !dbUser.Password.StartsWith("ADS:"))
                return result;

            string[] parts = dbUser.Password.Split(':');
            string hash = AccessTicket.HashPasswordForStoringInConfigFile(password, "MD5");
            result.Success = parts.Length == 3 && string.Compare(parts[2], hash, true) == 0;
            result.Reason = result.Success ? "" : FAILED_REASON.USERNAME_OR_PASSWORD_INVALID.ToString();
            return result;
        }
    }
}
