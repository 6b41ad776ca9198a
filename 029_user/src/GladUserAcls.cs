using System;
using System.Collections.Generic;
using System.Linq;

namespace user
{
    /// <summary>
    /// We store the ACL in database user settings table
    /// based on Domain ID and user ID, each User should have multiple acl record
    /// Name is the object name, Value is the acl bits
    /// </summary>
    public class GladUserAcls
    {
        /// <summary>
        /// Returns false for an admin with no entries. Admin status is only consulted in
        /// TestObjectAccessRight.
        /// </summary>
        public bool HasAcls()
        {
            if (m_Acls == null || m_Acls.Count == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Every bit in DesiredRights must be set. For example, flags 5 against desired 1 pass, but
        /// against desired 3 they fail. Desired rights of 0 pass whenever the object has an entry,
        /// and objects with no entry are denied.
        /// </summary>
        public bool TestObjectAccessRight(string ObjectName, uint DesiredRights)
        {
            //if I am the admin, I can do anything...
            if (m_IsAdmin)
                return true;

            GladACL acl = null;

            if (!m_Acls.ContainsKey(ObjectName))
                return false;

			try
			{
			    acl = m_Acls[ObjectName];

			    if (acl == null)
				    return false;
			}
			catch(Exception)
			{
					return false;
			}

            if ((acl.AccessFlags & DesiredRights) == DesiredRights)
                return true;
            else
                return false;
        }

        private Dictionary<string, GladACL> m_Acls = new Dictionary<string, GladACL>();
        private Guid m_UserId;

        //create it from acl database, user settings name value
        public bool InitializeFromDB(Guid DomainId, Guid UserId)
        {
            try
            {
                m_UserId = UserId;
                //From here we need to get the user ACL from database name value
                List<NamedValue> nvs = ClusterSettings.GetUserSettings(DomainId, ClusterSettings.SecurityUserAcls + UserId.ToString());

                if (nvs != null)
                {
                    foreach (NamedValue nv in nvs)
                    {
                        try
                        {
                            GladACL gacl = new GladACL();

                            //name is object name, value is acl bits
                            gacl.ObjectName = nv.Name;
                            gacl.UserId = UserId;
                            gacl.AccessFlags = UInt32.Parse(nv.Value);

                            // A repeated object name throws, so the first entry is kept.
                            m_Acls.Add(nv.Name, gacl);
                        }
                        catch (Exception)
                        {

                        }

                    }
                }

                //Here, we need to overlay user roles, if the object path exists, the role bits are added
                //we have to do it here, because this is the point we are going to display what a user can do
                //each member should have a role assigned to it
                TallanorRole role = GladRoleMgr.GetUserRole(DomainId, UserId);

                if (role != null)
                {
                    if (role.Rights != null)
                    {
                        foreach (TallanorRoleRight roleRight in role.Rights)
                        {
                            GladACL gacl = null;

                            if (m_Acls.ContainsKey(roleRight.ObjectPath))
                            {
                                gacl = m_Acls[roleRight.ObjectPath];
                                // For example, stored flags 1 combined with role flags 4 give 5.
                                gacl.AccessFlags |= roleRight.AclFlags;
                            }
                            else
                            {
                                gacl = new GladACL();

                                //name is object path, value is acl bits
                                gacl.ObjectName = roleRight.ObjectPath;
                                gacl.UserId = UserId;
                                gacl.AccessFlags = roleRight.AclFlags;

                                m_Acls.Add(roleRight.ObjectPath, gacl);
                            }
                        }
                    }
                }


            }
            catch (Exception)
            {

            }


            return true;
        }

        //This is to serialize ACL into a ticket
        public string Serialize()
        {
            // Format is one "ObjectName\tflags" per entry, joined by "\n", for example
            // "/Dashboard\t3\n/Branding\t1". An empty set is written as "None". The text is then
            // encrypted, and InitializeFromString decrypts it with the same second argument.
            string value = "";

            foreach (GladACL acl in m_Acls.Values)
            {
                if (!string.IsNullOrEmpty(value))
                    value += "\n";

                value += acl.ObjectName;
                value += "\t";
                value += acl.AccessFlags;
            }

            if (string.IsNullOrEmpty(value))
                value = "None";

            //encrypted_value is our return value
            string encrypted_value = AccessTicket.Encrypt(value, 1);
            return encrypted_value;
        }

        //initialize from a serialized ticket string
        public bool InitializeFromString(Guid UserId, bool isAdmin, string Acls)
        {
            m_UserId = UserId;
            m_IsAdmin = isAdmin;

            // Admins skip parsing entirely. m_Acls stays empty and TestObjectAccessRight grants
            // everything through m_IsAdmin.
            if (m_IsAdmin)
                return true;

            if (Acls == null)
                return false;

            try
            {
                string serializedString = AccessTicket.Decrypt(Acls, 1);

                // Matches the "None" that Serialize writes for an empty set. The comparison
                // ignores case.
                if (string.Compare(serializedString, "None", true) == 0)
                    return true;

                //here, we have to break up the acl and do deserialization
                string[] lines = serializedString.Split(new Char[] { '\n' });

                foreach (string line in lines)
                {
                    string[] nv = line.Split(new Char[] { '\t' });
                    // Lines without exactly one tab are skipped, so an object name containing a
                    // tab or a newline does not survive the round trip.
                    if (nv.Length != 2)
                        continue;

                    try
                    {
                        GladACL gacl = new GladACL();

                        //name is object name, value is acl bits
                        gacl.ObjectName = nv[0];
                        gacl.UserId = UserId;
                        gacl.AccessFlags = UInt32.Parse(nv[1]);

                        m_Acls.Add(gacl.ObjectName, gacl);
                    }
                    catch (Exception)
                    {

                    }
                }

                return true;

            }
            catch (Exception)
            {
                // A decrypt failure returns false. A bad flags value only drops its own line.
                return false;
            }

            
        }

        private bool m_IsAdmin = false;
    }
}
