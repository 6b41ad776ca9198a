/*
 * Login returns a LoginResult, and its ref DBUser parameter lets an implementation replace the
 * caller's object.
 */
using System;

namespace user
{
    /// <summary>
    /// Authenticator interface
    /// </summary>
    public interface GladAuthenticatorInterface
    {
        LoginResult Login(String username, String password, ref DBUser DBUserObject);
    }
}
