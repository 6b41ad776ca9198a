

/*
 * Compares the MD5 hash of the given password with the hash stored for the database user. It never
 * answers NOT_MY_JOB, and because AuthenticationManager puts it last in every chain, its result is
 * the final one whenever the earlier authenticators pass.
 */
namespace user
{
    /// <summary>
    /// It authenticate DB user
    /// </summary>
    public class DefaultAuthenticator : GladAuthenticatorInterface
    {
        public  LoginResult Login(string username, string password, ref DBUser dbUser)
        {
            LoginResult result = new LoginResult();

            // Hashed before the null checks, so the hash is computed even for unknown users.
            var hashedPass = AccessTicket.HashPasswordForStoringInConfigFile(password, "md5");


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

            if (string.IsNullOrEmpty(dbUser.Password))
            {
                result.Reason = FAILED_REASON.INTERNAL_ERROR.ToString("f");
                return result;
            }
            
            
            // string.Compare here is case-sensitive, so the stored hash must match the casing that
            // HashPasswordForStoringInConfigFile produces. A mismatch is reported with the
            // INTERNAL_ERROR reason.
            if (string.Compare(dbUser.Password, hashedPass) != 0)
            {
                result.Reason = FAILED_REASON.INTERNAL_ERROR.ToString("f");
                return result;
            }

            result.Success = true;
            return result;
        }
    }
}
