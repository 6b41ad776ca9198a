/*
 * Manages per-object ACL entries kept in cluster user settings as two mirrored tables. The object
 * table is the section SecurityObjectAcls plus the object name, holding user id to rights. The
 * user table is the section SecurityUserAcls plus the user id, holding object name to rights.
 * InitializeFromDB loads the object table for one object into an in-memory dictionary, and GetAcls
 * hands out a list built from it. AddNewAcl writes the object table first, then the user table
 * with up to three attempts, and removes the object entry again if the second write never
 * succeeds. DelAcl deletes in the same order with the same retry count.
 */
using System;
using System.Collections.Generic;

namespace user
{
    public class GladObjectAcls
    {
        /// <summary>
        /// Always returns true: errors at any level are swallowed. Entries accumulate, because
        /// m_Acls is not cleared, so a second call on the same instance adds again.
        /// </summary>
        public bool InitializeFromDB(Guid DomainId, string ObjectName)
        {
            try
            {
                m_ObjectName = ObjectName;
                List<NamedValue> nvs = ClusterSettings.GetUserSettings(DomainId, ClusterSettings.SecurityObjectAcls + ObjectName);

                // A missing section is treated as an object with no ACL entries, still reported as
                // success.
                if (nvs == null)
                    return true;

                foreach (NamedValue nv in nvs)
                {
                    try
                    {
                        GladACL gacl = new GladACL();

                        //name is userid, value is acl bits
                        gacl.ObjectName = ObjectName;
                        // A setting name that is not a Guid string throws FormatException here,
                        // and that single entry is skipped by the inner catch.
                        gacl.UserId = new Guid(nv.Name);
                        // Negative, non-numeric or larger than 4294967295 values throw and drop
                        // only this entry.
                        gacl.AccessFlags = UInt32.Parse(nv.Value);

                        // Dictionary.Add throws on a name already present, so for duplicates the
                        // first entry loaded is kept. The key is the raw setting name, not the
                        // parsed Guid.
                        m_Acls.Add(nv.Name, gacl);
                    }
                    catch (Exception)
                    {

                    }
                    
                }
                                
                
            }
            catch (Exception)
            {

            }
            
            return true;
        }

        /// <summary>
        /// Returns a new list, but the GladACL objects in it are the same instances held in m_Acls,
        /// so changes to them are visible through this object.
        /// </summary>
        public List<GladACL> GetAcls()
        {
            List<GladACL> list = new List<GladACL>();
            
            foreach (GladACL acl in m_Acls.Values)
            {
                list.Add(acl);
            }

            return list;
        }

        //"ObjectName._ObjectAccp." userid = acl
        //DomainId._UserAccp._GlobalAccp. ObjectName = acl
        //This is the reason why we have to make sure two tables are sync'ed
        public static bool AddNewAcl(Guid DomainId, string ObjectName, string UserId, uint Rights)
        {
            //succeed in cluster setting, create a name, value entry under the Domain
            bool bSuccess = false;
            // Records that the object-table write happened, so the rollback below runs only when
            // there is something to undo.
            bool bObjectAclAdded = false;
            
            try
            {
                // The object-table entry is written first. If this fails, nothing has changed and
                // false is returned straight away.
                bSuccess = ClusterSettings.AddOrUpdateUserSetting(DomainId, UserId, Rights.ToString(), ClusterSettings.SecurityObjectAcls + ObjectName);

                if (!bSuccess)
                    return bSuccess;

                bObjectAclAdded = true;
                // Up to three attempts at the user-table mirror. The first success returns true
                // and leaves both tables in step.
                for (int i = 0; i < 3; i++)
                {
                    bSuccess = ClusterSettings.AddOrUpdateUserSetting(DomainId, ObjectName, Rights.ToString(), ClusterSettings.SecurityUserAcls + UserId);

                    if (bSuccess)
                        return bSuccess;
                }
            }
            catch(Exception)
            {
                // An exception after the first write still falls through to the rollback, because
                // bObjectAclAdded is already true.
                bSuccess = false;
            }

            //ok, we need to delete the entry            
            if (bObjectAclAdded)
            {
                try
                {
                    // Removes the object-table entry so the two tables stay matched. A failure of
                    // this delete is ignored and the method still returns false.
                    ClusterSettings.DeleteUserSetting(DomainId, UserId, ClusterSettings.SecurityObjectAcls + ObjectName, null);
                }
                catch (Exception)
                {
                }
            }
            return bSuccess;
        }

        //Reverse of the above
        public static bool DelAcl(Guid DomainId, string ObjectName, string UserId)
        {
            bool bSuccess = false;

            try
            {
                // Deletes the object-table entry first. If it fails, the user table is left
                // untouched.
                bSuccess = ClusterSettings.DeleteUserSetting(DomainId, UserId, ClusterSettings.SecurityObjectAcls + ObjectName, null);

                if (!bSuccess)
                    return bSuccess;

                // Three attempts at removing the mirror entry. After three failures the object
                // entry is already gone and is not restored, and false is returned.
                for (int i = 0; i < 3; i++)
                {
                    bSuccess = ClusterSettings.DeleteUserSetting(DomainId, ObjectName, ClusterSettings.SecurityUserAcls + UserId, null);

                    if (bSuccess)
                        return bSuccess;
                }

            }
            catch (Exception)
            {
                bSuccess = false;
            }
            return bSuccess;
        }
        /// <summary>
        /// Keyed by the user-id string exactly as stored in the settings name.
        /// </summary>
        private Dictionary<string, GladACL> m_Acls = new Dictionary<string, GladACL>();
        private String m_ObjectName = "";
    }
}
