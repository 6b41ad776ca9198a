/*
 * Holds the connection settings for one configured directory domain and rebuilds them from a
 * stored, encrypted setting value. LoadDomainListFromDB reads every "ldap_domains" row for a
 * domain id and hands each row to LoadFromValue, which decrypts it and splits it into fields. Only
 * rows that parse are returned, so callers get a list that may be empty but is not null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace user
{
    public class GladADDomain
    {

        string m_LDAPSvr = "";
        string m_UserName = "";
        string m_Password = "";
        string m_FDomain = "";
        string m_ScopeU = "";
        bool m_LDAPS = false;

        public string LDAPSvr
        {
            get
            {
                return m_LDAPSvr;
            }
            set
            {
                m_LDAPSvr = value;
            }
        }


        public string UserName
        {
            get
            {
                return m_UserName;
            }
            set
            {
                m_UserName = value;
            }
        }

        public string Password
        {
            get
            {
                return m_Password;
            }
            set
            {
                m_Password = value;
            }
        }

        public string FDomain
        {
            get
            {
                return m_FDomain;
            }
            set
            {
                m_FDomain = value;
            }
        }


        public string ScopeOU
        {
            get
            {
                return m_ScopeU;
            }
            set
            {
                m_ScopeU = value;
            }
        }

        public bool LDAPS
        {
            get
            {
                return m_LDAPS;
            }
            set
            {
                m_LDAPS = value;
            }
        }

        // Loads from Text DB value
        public bool LoadFromValue(string v)
        {
            try
            {
                // The decrypted text holds newline-separated fields in a fixed order: server, user
                // name, password and domain name, then an optional LDAPS flag and an optional
                // scope OU.
                string sc = AccessTicket.Decrypt(v, 1);
                string[] values = sc.Split(new Char[] { '\n' });

                // A row with fewer than four fields is rejected, and the object's properties keep
                // their earlier values.
                if (values.Length < 4)
                    return false;

                LDAPSvr = values[0];
                UserName = values[1];
                Password = values[2];
                FDomain = values[3];

                if (values.Length >= 5)
                {
                    // Only a case-insensitive "true" turns LDAPS on. Any other text leaves the
                    // current value, which is false on a new object.
                    if (String.Compare(values[4], "true", true) == 0)
                        LDAPS = true;

                }
                
                // A row without a sixth field leaves ScopeOU as the empty string, so it is never
                // null after loading.
                if (values.Length >= 6)
                {
                    ScopeOU = values[5];
                }

                return true;
            }
            catch (System.Exception)
            { 
            
            }

            // Any exception thrown while decrypting or splitting lands here and gives false, the
            // same as a short row.
            return false;


        }

        public static List<GladADDomain> LoadDomainListFromDB(Guid DomainId)
        {
            List<NamedValue> Rows = ClusterSettings.GetUserSettings(DomainId, "ldap_domains");
            List<GladADDomain> D = new List<GladADDomain>();

            // A null result from settings gives an empty list rather than null.
            if (Rows == null)
                return D;

            foreach (NamedValue v in Rows)
            {
                GladADDomain fd = new GladADDomain();
                // Rows that fail to load are skipped without notice, so the list can be shorter
                // than the number of stored rows.
                if (fd.LoadFromValue(v.Value))
                    D.Add(fd);

            }

            return D;

        }
					

    }
}
