/*
 * Holds LDAP server, domain, user and password strings, each starting empty.
 */
namespace user
{
    public class LDAPCfg
    {
        public string LDAPSvr = "";
        public string Domain = "";
        public string User = "";
        public string Passwd = "";

    }
}
