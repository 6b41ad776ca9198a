/*
 * Manages groups stored per domain as ClusterSettings user settings in the "group" category. The
 * setting name is the group id, and the value is newline-separated text: the first line is the
 * group name and each later line is a member entry whose first comma-separated field is a user
 * Guid. Reads split that text, and every edit rebuilds the whole string and writes it back with
 * AddOrUpdateUserSetting. Member lookups match a user id as a case-insensitive substring of a line
 * rather than by exact field.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace user
{
    public class GladGroupMgr
    {
        public static string BUILTIN_EVERY_ONE = "6EC88BA1-965B-4749-8DC6-08F5032C400A";
        public static string BUILTIN_EVERY_ADUSER = "20E7EDE4-D517-4BD0-8846-0BA60ECC40F3";
        /// <summary>
        /// Returns only the id and name of each group. Gives an empty list when the domain has no
        /// group settings, and null when anything throws.
        /// </summary>
        public static List<TallanorGroup> GetDomainGroups(Guid DomainId)
        {
            List<TallanorGroup> grplist = new List<TallanorGroup>();

            try
            {
                List<NamedValue> lst = ClusterSettings.GetUserSettings(DomainId, "group");

                if (lst == null)
                {
                    return grplist;
                }
                foreach (NamedValue one in lst)
                {
                    TallanorGroup grp = new TallanorGroup();

                    // Split returns at least one element, so subs[0] exists even for a value with
                    // no newline.
                    string[] subs = one.Value.Split(new char[] { '\n' });
                    grp.GroupId = one.Name;

                    grp.GroupName = subs[0];
                    grplist.Add(grp);
                }
                return grplist;
            }
            catch (Exception)
            {
                
            }
            return null;
        }

        public static bool AddOrUpdateGroup(Guid DomainId, string GroupId, string grpusers)
        {
            try
            {
                return ClusterSettings.AddOrUpdateUserSetting(DomainId, GroupId, grpusers, "group");
            }
            catch (Exception)
            {
               
            }
            return false;
        }
        /// <summary>
        /// The name "#tadmins" is answered without stored data, as a fixed pseudo-group whose
        /// members are the admin users of every team from GladTeamsManager. Any other name is
        /// matched case-insensitively against the domain's group names, and the first match is
        /// loaded through GetGroupWithUsers. Null means no match or a failed enumeration.
        /// </summary>
        public static TallanorGroupWithUser GetGroupWithUsersByGrpName(Guid DomainId, string Name)
        {
            if (Name == "#tadmins")
            {
                TallanorGroupWithUser ret = new TallanorGroupWithUser();
                ret.GroupId = "316E0FC5-423B-4E4B-BA40-1ABC19B0931E";
                ret.GroupName = "[All Tenant Administrators]";
                ret.m_Users = new List<SingleUser>();

                // Errors while collecting admins are swallowed, so the pseudo-group may come back
                // with fewer members or none.
                try
                {
                    List<GladTeam> lst = GladTeamsManager.GetAllTeams();
                    if (lst != null)
                    {
                        foreach (GladTeam one in lst)
                        {
                            SingleUser user = FenlaLix.GetUserObject(one.AdminId);
                            if (user != null) ret.m_Users.Add(user);
                        }
                    }
                }
                catch (Exception)
                {
                	
                }
                return ret;
            }

            //
            //   Search through the list
            //
            List<TallanorGroup> grps = GetDomainGroups(DomainId);
            if (grps == null)
            {
                System.Diagnostics.Trace.WriteLine("[ShareEmail]SendGroupShareFileEmai, failed to enum groups:" + Name + "," + DomainId.ToString());
                return null;
            }
            foreach (TallanorGroup one in grps)
            {
                System.Diagnostics.Trace.WriteLine("[ShareEmail]SendGroupShareFileEmai, finding group:" + Name + "," + one.GroupName);
                if (string.Compare(one.GroupName, Name, true) == 0)
                {
                    System.Diagnostics.Trace.WriteLine("[ShareEmail]SendGroupShareFileEmai, get group email:" + Name);
                    return GetGroupWithUsers(DomainId, one.GroupId);
                }
            }
            return null;
        }
        /// <summary>
        /// Parses the stored text; for "Sales\n&lt;g1&gt;,x\n&lt;g2&gt;" the name is "Sales" and
        /// users g1 and g2 are looked up. Returns null when the setting is missing or empty.
        /// </summary>
        public static TallanorGroupWithUser GetGroupWithUsers(Guid DomainId, string GroupId)
        {
            TallanorGroupWithUser ret = null;

            //  read from UserSettings, single setting
            string currgrpemails = ClusterSettings.GetSingleUserSetting(DomainId, GroupId, "group");
            if (string.IsNullOrEmpty(currgrpemails))
            {
                System.Diagnostics.Trace.WriteLine("[ShareEmail]SendGroupShareFileEmai, failed to get group settings");
                return null;
            }
            ret = new TallanorGroupWithUser();

            string[] subs = currgrpemails.Split(new char[] { '\n' });
            ret.GroupName = subs[0];
            ret.GroupId = GroupId;
            //
            //  fetch user objecs;
            //
            for (int i = 1; i < subs.Length; i++)
            {
                // A line whose first field is not a Guid throws and is skipped. Users not found or
                // marked deleted are left out.
                try
                {
                    string[] uids = subs[i].Split(new char[] { ',' });
                    SingleUser user = FenlaLix.GetUserObject(new Guid(uids[0]));
                    if (user != null && !user.IsDeleted) ret.m_Users.Add(user);
                }
                catch (Exception)
                {

                }

            }
            System.Diagnostics.Trace.WriteLine("[ShareEmail]SendGroupShareFileEmai, get group count:" + ret.m_Users.Count);
            return ret;
            }

        public static bool DeleteGroup(Guid DomainId, string GroupId)
        {
            return ClusterSettings.DeleteUserSetting(DomainId, GroupId, "group", null);
        }

        /// <summary>
        /// Returns null when the group setting is missing or empty, otherwise the first line of the
        /// stored text.
        /// </summary>
        public static string GetGroupName(Guid DomainId, string gid)
        {
            string currgrpemails = ClusterSettings.GetSingleUserSetting(DomainId, gid, "group");
            if (string.IsNullOrEmpty(currgrpemails)) return null;

            string[] subs = currgrpemails.Split(new char[] { '\n' });
            return subs[0];

        }
        /// <summary>
        /// Returns true with no write when the group or the id is absent. Otherwise every member
        /// line containing uid, ignoring case, is dropped and the rest are rewritten. A uid that is
        /// a substring of another line therefore removes that line too.
        /// </summary>
        public static bool DeleteUserFromGroup(Guid DomainId, string gid, string uid)
        {
            string currgrpemails = ClusterSettings.GetSingleUserSetting(DomainId, gid, "group");
            if (string.IsNullOrEmpty(currgrpemails)) return true;

            if (-1 == currgrpemails.ToLower().IndexOf(uid.ToLower())) return true;

            string[] subs = currgrpemails.Split(new char[] { '\n' });

            string newgrpusers = subs[0];

            uid = uid.ToLower();
            
            for (int i = 1; i < subs.Length; i++)
            {
                if (-1 == subs[i].ToLower().IndexOf(uid))
                {
                    newgrpusers +="\n";
                    newgrpusers += subs[i];
                }
            }

            return ClusterSettings.AddOrUpdateUserSetting(DomainId, gid, newgrpusers, "group");
        }
        /// <summary>
        /// Returns false when the group does not exist, and true without writing when any member
        /// line already contains uid, ignoring case. Otherwise the lowercased uid is appended as
        /// the last line; for "Sales\nabc" and uid "DEF" the stored value becomes
        /// "Sales\nabc\ndef".
        /// </summary>
        public static bool AddUserToGroup(Guid DomainId, string gid, string uid)
        {
            string currgrpemails = ClusterSettings.GetSingleUserSetting(DomainId, gid, "group");
            if (string.IsNullOrEmpty(currgrpemails)) return false;
            //
            //  need to insert the uid to the end;
            //

            string[] subs = currgrpemails.Split(new char[] { '\n' });

            string newgrpusers = subs[0];

            uid = uid.ToLower();

            for (int i = 1; i < subs.Length; i++)
            {
                if (-1 != subs[i].ToLower().IndexOf(uid))
                {
                    return true;
                }
                newgrpusers += "\n";
                newgrpusers += subs[i];
            }

            newgrpusers += "\n";
            newgrpusers += uid;

            return ClusterSettings.AddOrUpdateUserSetting(DomainId, gid, newgrpusers, "group");
        }
        /// <summary>
        /// Replaces only the first line and keeps the member lines as they were. Returns false when
        /// the group does not exist.
        /// </summary>
        public static bool SetGroupName(Guid DomainId, string gid, string NewGrpName)
        {
            string currgrpemails = ClusterSettings.GetSingleUserSetting(DomainId, gid, "group");
            if (string.IsNullOrEmpty(currgrpemails)) return false;

            string[] subs = currgrpemails.Split(new char[] { '\n' });

            string newgrpusers = NewGrpName;

            for (int i = 1; i < subs.Length; i++)
            {
                newgrpusers += "\n";
                newgrpusers += subs[i];
            }

            return ClusterSettings.AddOrUpdateUserSetting(DomainId, gid, newgrpusers, "group");
        }

        /// <summary>
        /// Every member line containing uid, ignoring case, is replaced whole by newuid as given,
        /// not lowercased. Returns true with no write when the group or uid is absent.
        /// </summary>
        public static bool MigrateUserFromGroup(Guid DomainId, string gid, string uid, string newuid)
        {
            string currgrpemails = ClusterSettings.GetSingleUserSetting(DomainId, gid, "group");
            if (string.IsNullOrEmpty(currgrpemails)) return true;

            if (-1 == currgrpemails.ToLower().IndexOf(uid.ToLower())) return true;

            string[] subs = currgrpemails.Split(new char[] { '\n' });

            string newgrpusers = subs[0];

            uid = uid.ToLower();

            for (int i = 1; i < subs.Length; i++)
            {
                if (-1 != subs[i].ToLower().IndexOf(uid))
                {
                    newgrpusers += "\n";
                    newgrpusers += newuid;
                }
                else
                {
                    newgrpusers += "\n";
                    newgrpusers += subs[i];
                }
            }

            return ClusterSettings.AddOrUpdateUserSetting(DomainId, gid, newgrpusers, "group");
        }

    }
}
