/*
 * Holds per-folder access lists for one domain, loaded from the domain's "folder_acls" cluster
 * settings at construction and changed through SetFolderPermission, which writes the setting first
 * and then updates the in-memory list. Each list is a string of ';'-separated entries of the form
 * "id,list,read,write,delete". GetFolderPermission picks the entry for the closest enclosing
 * folder of a path. ExpandedFolderPermissions builds and caches a copy in which each entry also
 * carries a SID and a name or email, resolving groups through the domain's group manager and users
 * through GetUserSid. LIST_LOCK guards the list, CACHE_LOCK the cached results and counters, and
 * EXPAND_LOCK serialises expansions.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using user;

namespace LorsaTix {
    public class FolderPermissionManager {
        public List<FolderAcls> FolderPermissions = new List<FolderAcls>();
        public List<FolderAcls> m_ExpandedFolderPermissions = null;
        public List<FolderAcls> m_ExpandedFolderPermissionsEx = null;
        public FileSysDomainEntry m_Domain = null;

        public Dictionary<string, string> m_SidMap = new Dictionary<string, string>();
        private readonly object CACHE_LOCK = new object();
        private readonly object EXPAND_LOCK = new object();
        private readonly object LIST_LOCK = new object();
        /// <summary>
        /// Incremented under CACHE_LOCK on each successful change; ExpandedFolderPermissions
        /// compares it before and after expanding so a list built from older permissions is not
        /// stored.
        /// </summary>
        private int m_PermVersion = 0;

        public FolderPermissionManager(FileSysDomainEntry Domain) {
            m_Domain = Domain;
            LoadInitialPermissions();
        }

        /// <summary>
        /// Returns the cached expansion if there is one; otherwise expands under EXPAND_LOCK, so
        /// only one expansion runs at a time, and caches the result only when nothing cleared the
        /// cache and the version is unchanged since the start. Exceptions during expansion are
        /// caught and leave the cached field as it was.
        /// </summary>
        public List<FolderAcls> ExpandedFolderPermissions {
            get {
                int version;
                lock (CACHE_LOCK) {
                    if (m_ExpandedFolderPermissionsEx != null)
                        return m_ExpandedFolderPermissionsEx;
                    version = m_PermVersion;
                }

                try {
                    List<FolderAcls> expanded;
                    lock (EXPAND_LOCK) {
                        ExpandPermissions();
                        expanded = m_ExpandedFolderPermissions;
                    }
                    lock (CACHE_LOCK) {
                        if (m_ExpandedFolderPermissionsEx == null && version == m_PermVersion)
                            m_ExpandedFolderPermissionsEx = expanded;
                    }
                } catch (Exception e) { }
                // Returns the cached field rather than the local result, so a caller racing with
                // SetFolderPermission gets whatever the cache holds at that moment, which can be
                // null.
                return m_ExpandedFolderPermissionsEx;
            }
        }


        /// <summary>
        /// Resolves a user id to the string "sid\nemail", using "*" in place of an empty SID, and
        /// memoises it in m_SidMap; failed lookups are not stored, so later calls try again.
        /// </summary>
        public string GetUserSid(string UserId) {
            lock (CACHE_LOCK) {
                if (m_SidMap.ContainsKey(UserId))
                    return m_SidMap[UserId];
            }

            SingleUser AdUser = null;

            // Asks FenlaLix up to three times, stopping at the first non-null answer; the id must
            // parse as a Guid, otherwise the Guid constructor throws.
            for(int i=0; i<3; i++) {
                AdUser = FenlaLix.GetUserObject(new Guid(UserId));
                if (AdUser != null)
                    break;
            }

            if (AdUser != null) {
                string Sid = AdUser.Sid;
                if (string.IsNullOrEmpty(Sid))
                    Sid = "*";

                Sid = Sid +"\n"+ AdUser.Email;

                lock (CACHE_LOCK) {
                    // A concurrent caller may have stored an entry first; that one is kept.
                    if (!m_SidMap.ContainsKey(UserId))
                        m_SidMap[UserId] = Sid;
                }

                return Sid;
            }

            return null;
        }


        /// <summary>
        /// Works on a copy of FolderPermissions taken under LIST_LOCK so SetFolderPermission can
        /// change the list meanwhile. Entries with fewer than five comma-separated fields are
        /// dropped from the output.
        /// </summary>
        public void ExpandPermissions() {
            List<FolderAcls> expandedList = new List<FolderAcls>();
            List<FolderAcls> snapshot;
            lock (LIST_LOCK)
                snapshot = new List<FolderAcls>(FolderPermissions);

            // When m_DefaultGroup is false, each entry's id is tried as a group first, then as a
            // user. Example: "g1,true,true,false,false" for a group with SID S and name Staff
            // becomes "g1,true,true,false,false,S,Staff"; if neither lookup resolves, the entry is
            // kept without the two extra fields.
            if (!m_Domain.m_GroupMgr.m_DefaultGroup) {
                foreach (FolderAcls fa in snapshot) {
                    string[] parts = fa.FolderPerms.Split(';');
                    string s = "";

                    foreach (string userperm in parts) {
                        string[] attrs = userperm.Split(',');
                        if (attrs.Length < 5)
                            continue;

                        if (!string.IsNullOrEmpty(s))
                            s += ";";
                        s += userperm;

                        FileSysGroup group = m_Domain.m_GroupMgr.GetGroupById(attrs[0]);
                        if (group != null && !string.IsNullOrEmpty(group.Sid)) {
                            s = s + "," + group.Sid + "," + group.GroupName;
                        } else {
                            try {
                                string UserSid = GetUserSid(attrs[0]);
                                if (!string.IsNullOrEmpty(UserSid)) {
                                    // The suffix is appended only when the value splits into
                                    // exactly two parts, SID and email.
                                    string[] sidparts = UserSid.Split('\n');
                                    if (sidparts.Length == 2)
                                        s = s + "," + sidparts[0] + "," + sidparts[1];
                                }
                            } catch (Exception e) { }
                        }
                    }

                    FolderAcls expanded = new FolderAcls();
                    expanded.Location = fa.Location;
                    expanded.m_PemStr = s;
                    expandedList.Add(expanded);
                }
            } else {
                // When m_DefaultGroup is true, an id with members from GetFileSysUserInGroup is
                // written with itself as both SID and name, then followed by one extra entry per
                // member whose IsADUser is set, carrying the group's four flags with the member's
                // id, SID and email.
                foreach (FolderAcls fa in snapshot) {
                    string[] parts = fa.FolderPerms.Split(';');
                    string s = "";
                    foreach (string userperm in parts) {
                        string[] attrs = userperm.Split(',');
                        if (attrs.Length < 5) {
                            continue;
                        }

                        List<FileSysUser> users = m_Domain.GetFileSysUserInGroup(attrs[0]);
                        // With no members, the id is treated as a single user and resolved through
                        // GetUserSid as in the other branch.
                        if (users == null || users.Count == 0) {
                            if (!string.IsNullOrEmpty(s))
                                s += ";";
                            s += userperm;

                            try {
                                string UserSid = GetUserSid(attrs[0]);
                                if (!string.IsNullOrEmpty(UserSid)) {
                                    string[] sidparts = UserSid.Split('\n');
                                    if (sidparts.Length == 2)
                                        s = s + "," + sidparts[0] + "," + sidparts[1];
                                }
                            } catch (Exception e) { }
                        } else {
                            if (!string.IsNullOrEmpty(s))
                                s += ";";
                            s += userperm;

                            s = s + "," + attrs[0] + "," + attrs[0];

                            foreach (FileSysUser user in users) {
                                try {
                                    if (user.IsADUser) {
                                        if (string.IsNullOrEmpty(user.Sid))
                                            user.Sid = "*";

                                        if (!string.IsNullOrEmpty(s))
                                            s += ";";

                                        if (string.IsNullOrEmpty(user.Sid))
                                            user.Sid = "*";

                                        // Example: member u1 with SID S1 and email e under
                                        // "g1,true,false,false,false" adds
                                        // ";u1,true,false,false,false,S1,e" after the group's own
                                        // entry.
                                        s = s + user.UserId + "," + attrs[1] + "," + attrs[2] + "," + attrs[3] + "," + attrs[4]+","+user.Sid+","+user.UserEmail;
                                    }
                                } catch (Exception e) { }
                            }
                        }
                    }

                    FolderAcls expanded = new FolderAcls();
                    expanded.Location = fa.Location;
                    expanded.m_PemStr = s;
                    expandedList.Add(expanded);
                }
            }
            // The getter reads this field under the same EXPAND_LOCK it holds around the call.
            m_ExpandedFolderPermissions = expandedList;
        }


        /// <summary>
        /// Reads every "folder_acls" setting of the domain, one per folder, taking the setting name
        /// as the location and the value as the permission string. Each well-formed entry also
        /// becomes a FolderACL whose flags are true only for a case-insensitive "true".
        /// </summary>
        public void LoadInitialPermissions() {
            List<NamedValue> FolderAclSettings = ClusterSettings.GetUserSettings(m_Domain.m_DomainId, "folder_acls");

            if (FolderAclSettings == null || FolderAclSettings.Count == 0)
                return;

            foreach (NamedValue nv in FolderAclSettings) {
                string Location = nv.Name;
                string UserAcls = nv.Value;

                List<FolderACL> Acls = new List<FolderACL>();

                string[] parts = UserAcls.Split(';');
                for (int i = 0; i < parts.Length; i++) {
                    string[] vals = parts[i].Split(',');
                    if (vals.Length < 5) {
                        continue;
                    }

                    FolderACL Acl = new FolderACL();
                    Acl.UserId = vals[0];
                    Acl.CanList = string.Compare(vals[1], "true", true) == 0;
                    Acl.CanRead = string.Compare(vals[2], "true", true) == 0;
                    Acl.CanWrite = string.Compare(vals[3], "true", true) == 0;
                    Acl.CanDelete = string.Compare(vals[4], "true", true) == 0;
                    Acls.Add(Acl);
                }

                FolderAcls folderacls = new FolderAcls();
                folderacls.m_Acls = Acls;
                folderacls.m_Location = Location;
                folderacls.m_PemStr = UserAcls;
                FolderPermissions.Add(folderacls);
            }
        }


        /// <summary>
        /// Strips one leading '/' so paths match stored locations, persists the change (empty
        /// Permissions deletes the setting), and updates memory only if that write succeeds.
        /// Returns false only when the cluster call fails.
        /// </summary>
        public bool SetFolderPermission(string path, string Permissions) {
            if (path.StartsWith("/"))
                path = path.Substring(1);

            bool ok;
            if (string.IsNullOrEmpty(Permissions)) {
                ok = ClusterSettings.DeleteUserSetting(m_Domain.m_DomainId, path, "folder_acls", null);
            } else {
                ok = ClusterSettings.AddOrUpdateUserSetting(m_Domain.m_DomainId, path, Permissions, "folder_acls");
            }

            if (!ok)
                return false;

            List<FolderACL> Acls = new List<FolderACL>();

            // Null Permissions becomes an empty string here, so parsing yields an empty list
            // instead of throwing.
            string[] parts = (Permissions ?? "").Split(';');
            for (int i = 0; i < parts.Length; i++) {
                string[] vals = parts[i].Split(',');
                if (vals.Length < 5) {
                    continue;
                }

                FolderACL Acl = new FolderACL();
                Acl.UserId = vals[0];
                Acl.CanList = string.Compare(vals[1], "true", true) == 0;
                Acl.CanRead = string.Compare(vals[2], "true", true) == 0;
                Acl.CanWrite = string.Compare(vals[3], "true", true) == 0;
                Acl.CanDelete = string.Compare(vals[4], "true", true) == 0;
                Acls.Add(Acl);
            }

            lock (LIST_LOCK) {
            // Locations match case-insensitively; only the first matching entry is updated or
            // removed.
            foreach (FolderAcls fldacls in FolderPermissions) {
                if (string.Compare(fldacls.m_Location, path, true) == 0) {
                    if (!string.IsNullOrEmpty(Permissions)) {
                        fldacls.m_Acls = Acls;
                        fldacls.m_PemStr = Permissions;
                    } else {
                        // Removing inside foreach is followed by an immediate return, so the
                        // enumerator is never advanced after the list changes.
                        FolderPermissions.Remove(fldacls);
                    }
                    // Clearing both expanded fields and bumping the version forces the next read
                    // of ExpandedFolderPermissions to re-expand, and stops an expansion already
                    // running from caching the old state.
                    lock (CACHE_LOCK) {
                        m_ExpandedFolderPermissions = null;
                        m_ExpandedFolderPermissionsEx = null;
                        m_PermVersion++;
                    }
                    return true;
                }
            }

            // With no match, a new location is added only for non-empty permissions; deleting an
            // unknown location still returns true.
            if (!string.IsNullOrEmpty(Permissions)) {
                FolderAcls folderacls = new FolderAcls();
                folderacls.m_Acls = Acls;
                folderacls.m_Location = path;
                folderacls.m_PemStr = Permissions;
                FolderPermissions.Add(folderacls);
            }
            }

            lock (CACHE_LOCK) {
                m_ExpandedFolderPermissions = null;
                m_ExpandedFolderPermissionsEx = null;
                m_PermVersion++;
            }
            return true;
        }



        /// <summary>
        /// Finds the stored location that is the longest case-insensitive prefix of the path ending
        /// on a '/' boundary; an empty location matches every path. Example: with "docs" and
        /// "docs/a", the path "docs/ab" skips "docs/a" because the remainder "b" does not start
        /// with '/', and returns "docs". Returns null when nothing matches.
        /// </summary>
        public FolderAcls GetFolderPermission(string path) {
            FolderAcls foundFolder = null;
            int longestMatch = -1;

            if (path.StartsWith("/"))
                path = path.Substring(1);

            lock (LIST_LOCK)
            foreach (FolderAcls fldacls in FolderPermissions) {
                // Compares only as many characters as the location has; a path shorter than the
                // location never compares equal, so the later Substring stays in range.
                if (string.Compare(fldacls.m_Location, 0, path, 0, fldacls.m_Location.Length, true) == 0) {
                    if (fldacls.m_Location.Length != 0 && fldacls.m_Location.Length != path.Length) {
                        string remaining = path.Substring(fldacls.m_Location.Length);
                        if (!remaining.StartsWith("/")) {
                            continue;
                        }
                    }

                    if (fldacls.m_Location.Length > longestMatch) {
                        longestMatch = fldacls.m_Location.Length;
                        foundFolder = fldacls;
                    }
                }
            }
            return foundFolder;
        }

    }
}
