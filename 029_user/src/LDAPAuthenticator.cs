using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;

namespace user
{
    /// <summary>
    /// Signs in users imported from the tenant's Active Directory (their description starts with
    /// an AD user type and holds the AD user name) against that directory.
    /// </summary>
    public class LDAPAuthenticator : GladAuthenticatorInterface
    {
        static readonly string[] ADUserTypes = { "569E5E4B-A5A2-4305-BADC-2815ED469D2A", "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37" };

        public LoginResult Login(string username, string password, ref DBUser dbUser)
        {
            LoginResult result = new LoginResult();
            result.Reason = FAILED_REASON.NOT_MY_JOB.ToString();
            if (dbUser == null || string.IsNullOrEmpty(dbUser.Description))
                return result;

            string[] items = dbUser.Description.Split(';');
            if (items.Length < 3 || Array.FindIndex(ADUserTypes, t => string.Compare(t, items[0], true) == 0) == -1)
                return result;

            try
            {
                GladLDAP ldap = new GladLDAP(dbUser.DomainId);
                if (!ldap.HasValidConfig)
                    return result;

                string reason = "";
                using (DirectoryEntry de = ldap.UPNAuthUser(items[2], password, ref reason))
                {
                    result.Success = de != null;
                    result.Reason = result.Success ? "" : FAILED_REASON.USERNAME_OR_PASSWORD_INVALID.ToString();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[LDAPAuthenticator]" + username + "," + e.Message);
                result.Reason = e.Message;
            }
            return result;
        }

        /// <summary>
        /// A user that is only in a tenant's directory, looked up by its AD object Guid in every
        /// tenant that has a directory set up; null when none has it.
        /// </summary>
        public static SingleUser GetUserFromLDAP(string UserId)
        {
            List<GladTeam> teams = GladTeamsManager.GetAllTeams();
            if (teams == null)
                return null;
            foreach (GladTeam team in teams)
            {
                try
                {
                    if (!new GladLDAP(team.DomainId).HasValidConfig)
                        continue;
                    SingleUser su = FenlaLix.GetLDAPUser(team.DomainId, UserId);
                    if (su != null)
                    {
                        su.DomainId = team.DomainId;
                        return su;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("[LDAPAuthenticator]GetUserFromLDAP:" + UserId + "," + e.Message);
                }
            }
            return null;
        }
    }
}
