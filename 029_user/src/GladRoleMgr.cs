/*
 * Manages tenant roles kept in cluster settings: it builds the catalog of default role rights,
 * loads one role or every role of a tenant (optionally with their policy and users), and fetches a
 * user's role through a storage service client. Each role's members are kept as a
 * newline-separated list of user ids under the role id. Removing a user edits that list for one
 * role or for every role of the tenant.
 */
using System;
using System.Collections.Generic;
using VelteZo;

namespace user
{
    public class GladRoleMgr
    {
        /// <summary>
        /// Builds a new list on each call, holding nine rights in a fixed order, each with a
        /// display name, an ACL object and a fixed identifier string.
        /// </summary>
        public static List<TallanorRoleRight> GetDefaultRoleRights()
        {

            List<TallanorRoleRight> v = new List<TallanorRoleRight>();

            v.Add(new TallanorRoleRight("Team Folders", GladAclObjects.GLAD_TEAM_FOLDERS, "A86B3000-B0AD-48BD-A8F5-CCFAE69DD869"));
            v.Add(new TallanorRoleRight("Users", GladAclObjects.GLAD_USER_MANAGER, "23E81BEC-B808-47EC-A896-88AE2D58DE9B"));
            v.Add(new TallanorRoleRight("Groups", GladAclObjects.GLAD_GROUP_MANAGER, "D8E79B35-4B43-4A43-8017-23C2AEC949BC"));
            v.Add(new TallanorRoleRight("Guest Users", GladAclObjects.GLAD_GUESTUSER_MANAGER, "02DDEFB2-345B-4D19-9FC9-F3EA68C0ADA4"));
            v.Add(new TallanorRoleRight("Group Policy", GladAclObjects.GLAD_GROUP_POLICY, "5848354A-6328-4564-9D76-F9910BF30E98"));
            v.Add(new TallanorRoleRight("Active Directory Settings", GladAclObjects.GLAD_AD_SETTINGS, "8B0B88A4-6D06-43DB-A77A-539B8026F6B7"));
            v.Add(new TallanorRoleRight("Branding", GladAclObjects.GLAD_BRANDING, "3BCFAD40-C800-4DA1-9E62-73E66A935483"));
            v.Add(new TallanorRoleRight("Reports", GladAclObjects.GLAD_AUDIT, "1231D477-BC6B-4ACF-BA9B-AD30F91FE35D"));
            v.Add(new TallanorRoleRight("Client Device Manager", GladAclObjects.GLAD_DEV_MGR, "DBCEB21D-1267-4E4A-864D-BE9B24F76BF9"));

            if (!TallanorCloud.IsServiceProviderPackage())
            {
            }
            
            return v;
        }


        /// <summary>
        /// Returns null when the settings store returns null, and an empty list when the tenant has
        /// no roles. Policy and users are not loaded here; LoadAllRolesEx does that.
        /// </summary>
        public static List<TallanorRole> LoadAllRoles(Guid TenantId)
        {
            List<NamedValue> v = ClusterSettings.GetUserSettings(TenantId, "cluster_roles");
            if (v == null)
                return null;

            List<TallanorRole> k = new List<TallanorRole>();

            foreach (var x in v)
            {
                TallanorRole p = new TallanorRole(x);
                k.Add(p);
            }

            return k;
        }

        /// <summary>
        /// Same as LoadAllRoles, but each role also loads its policy and users, so each role costs
        /// two more loads.
        /// </summary>
        public static List<TallanorRole> LoadAllRolesEx(Guid TenantId)
        {
            List<NamedValue> v = ClusterSettings.GetUserSettings(TenantId, "cluster_roles");
            if (v == null)
                return null;

            List<TallanorRole> k = new List<TallanorRole>();

            foreach (var x in v)
            {
                TallanorRole p = new TallanorRole(x);
                p.LoadRolePolicy();
                p.LoadRoleUsers();

                k.Add(p);
            }

            return k;
        }

        
        /// <summary>
        /// Returns null when no setting exists for Id or it is empty.
        /// </summary>
        public static TallanorRole GetRoleById(Guid TenantId, string Id)
        {
            string Value =  ClusterSettings.GetSingleUserSetting(TenantId, Id, "cluster_roles");
            if (string.IsNullOrEmpty(Value))
                return null;

            TallanorRole RetVal = new TallanorRole();
            RetVal.FromString(Value);

            // RoleId is set after FromString, so the role carries the id it was looked up by
            // before its policy and users load.
            RetVal.RoleId = Id;
            
            RetVal.LoadRolePolicy();
            RetVal.LoadRoleUsers();

            return RetVal;
        }

        public static TallanorRole GetUserRole(Guid TenantId, Guid UserId)
        {
            // Calls the local namespace server with an identity ticket for the user, and returns
            // null when there is no result or the call reports failure.
            WcfClientLibStorage IGS = new WcfClientLibStorage();
            IGS.x_glad_token = AccessTicket.GetIdentityTicket(1, UserId);
            IGS.UserEndPoint = LoadBalancer.LocalNamespaceServer;

            TallanorRoleResult GRR = IGS.User_GetRole(UserId.ToString());
            if (GRR == null || GRR.Success == false)
                return null;
            return GRR.Role;
        }


        /// <summary>
        /// RoleId itself keys the member list, under setting "roleusers" in "role_users".
        /// </summary>
        public static void DeleteUserFromRole(Guid RoleId, string UserId)
        {
            string Value = ClusterSettings.GetSingleUserSetting(RoleId, "roleusers", "role_users");
            if (!string.IsNullOrEmpty(Value))
            {
                string ToWrite = "";
                string[] items = Value.Split('\n');

                bool IsFound = false;

                foreach (string item in items)
                {
                    try
                    {
                        // Matching ignores case and drops every matching line, so "a\nB\nc" with
                        // UserId "b" is rebuilt as "a\nc".
                        if (String.Compare(item, UserId, true) == 0)
                        {
                            IsFound = true;
                            continue;
                        }
                        if (!string.IsNullOrEmpty(ToWrite))
                            ToWrite += "\n";

                        ToWrite += item; 
                        
                    }
                    catch (Exception)
                    { /* skip */ }
                }

                // Writes back only if a match was removed, leaving the stored list untouched
                // otherwise.
                if (IsFound)
                    ClusterSettings.AddOrUpdateUserSetting(RoleId, "roleusers", ToWrite, "role_users");
            }
        }

        /// <summary>
        /// Roles are loaded without policy or users, since only their ids are needed; each RoleId
        /// must parse as a Guid.
        /// </summary>
        public static void DeleteUserFromAllRoles(Guid TenantId, string UserId)
        {
            List<TallanorRole> Roles = GladRoleMgr.LoadAllRoles(TenantId);
            if (Roles == null || Roles.Count == 0)
                return;

            foreach (TallanorRole item in Roles)
                DeleteUserFromRole(new Guid(item.RoleId), UserId);
        }
    }
}
