/*
 * Keeps per-user folder subscriptions as cluster user settings in the "folder_subscription" group
 * of the user's domain. Each key is the folder path without a leading slash, a '|' and the user
 * id, and its value is the user id. The add and delete methods write or remove that key, and
 * append a change-log entry under NotificationDomain only when the settings call reports success.
 * GetUserSubscriptions reads the whole group back and turns the caller's keys into display names.
 * A separate "sub_settings" value holds each user's notification settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace user
{
    public class FolderChangesSubscriptionMgr
    {
        // store the user subscription
        // key = path,
        // value=UserId
        public static readonly Guid NotificationDomain = new Guid("{9B8E546C-F5EB-4603-A06B-F02F28B8BC9C}");
        /// <summary>
        /// Returns null when the user is unknown or the domain has no subscription group; otherwise
        /// returns a list, which may be empty. Only entries whose value equals UserId, compared
        /// case-insensitively, are used, and each is rewritten in place so that Value holds the
        /// full stored key and Name a display name.
        /// </summary>
        public static List<NamedValue> GetUserSubscriptions(string UserId)
        {
            List<NamedValue> rtList = new List<NamedValue>();
            SingleUser user = FenlaLix.GetUserObject(new Guid(UserId));
            if (user == null)
                return null;
            List<ShareForSys> myPublishedFolders = GladTeamFolderMgr.GetTeamFoldersPubloshedToUser(user.UserGuid);
            List<NamedValue> setting = ClusterSettings.GetUserSettings(user.DomainId, "folder_subscription");
            if (setting == null)
                return null;

            foreach (var entry in setting)
            {
                if (String.Compare(UserId, entry.Value, true) != 0)
                    continue;
                string[] tokens = entry.Name.Split('|');
                // Admins get each of their own subscriptions without any team folder check. Key
                // "Docs/Reports|u1" gives Name "Docs/Reports" and Value "Docs/Reports|u1".
                if (user.IsAdmin)
                {
                    entry.Value = entry.Name;
                    entry.Name = tokens[0];
                    rtList.Add(entry);
                    continue;
                }

                // find the subscription map to Team folder
                foreach (ShareForSys item in myPublishedFolders)
                {
                    // Stored paths have no leading slash, so the team folder's Dir is trimmed to
                    // match; this changes the list item itself.
                    if (item.Dir.StartsWith("/"))
                        item.Dir = item.Dir.Substring(1);
                    Trace.WriteLine("[Sub][GetUserSubscriptions]" + UserId + "," + tokens[0] + ", " + item.Dir);

                    // This is an exact, case-sensitive match of the subscribed path against the
                    // team folder. With path "Sales" and ShareName "Sales Team", Name becomes
                    // "Sales Team (Team Folder)", or just "Sales Team" when IsServoEdition()
                    // returns true.
                    if (String.Compare(tokens[0], item.Dir) == 0)
                    {
                        entry.Value = entry.Name; // containing the path, path = value
                        
                        if(!TallanorCloud.IsServoEdition())
                            entry.Name = tokens[0].Replace(item.Dir, item.ShareName + " (Team Folder)"); // has to replace the path
                        else
                            entry.Name = tokens[0].Replace(item.Dir, item.ShareName); 


                        rtList.Add(entry);
                        continue;
                    }
                    // find the subscription is the a user storage, the subscription is map to 
                    // it has to be converted into the 'my folder' because the sub checking is team folder
                    string servicestorage = ClusterSettings.GetSingleUserSetting(user.DomainId, tokens[0], "service_storage");
                    // A path with a "service_storage" setting is matched through the descriptor
                    // parsed from that XML, whose Name is compared with the team folder's Dir. A
                    // path without that setting is skipped for this team folder.
                    if (String.IsNullOrEmpty(servicestorage))
                    {
                        continue;
                    }
                    VelteZoDescriptor desc = new VelteZoDescriptor();
                    desc.fromXml(servicestorage);
                    if (String.Compare(desc.Name, item.Dir) == 0)
                    {
                        entry.Value = entry.Name; // containing the path, path = value
                        if (!TallanorCloud.IsServoEdition())
                            entry.Name = tokens[0].Replace(item.Dir, item.ShareName + " (Team Folder)"); // has to replace the path
                        else
                            entry.Name = item.ShareName;
                        
                        rtList.Add(entry);
                    }
                }
            }
            return (rtList);
        }
        /// <summary>
        /// Key is the full path|UserId key, as returned in Value by GetUserSubscriptions, and only
        /// its path part is logged. Returns false when the user is unknown or the delete reports
        /// failure.
        /// </summary>
        public static bool DeleteUserSubscriptions(string UserId, string Key)
        {
            SingleUser user = FenlaLix.GetUserObject(new Guid(UserId));
            if (user == null)
                return false;
            if (ClusterSettings.DeleteUserSetting(user.DomainId, Key, "folder_subscription",null))
            {
                string[] tokens = Key.Split('|');
                GladDBFileChangeLog.AddChangeLogEntry(NotificationDomain.ToString(),
                    "FolderChange",
                    UserId,
                    "delete",
                    tokens[0],
                    UserId,
                    tokens[0],
                    "",
                    "",
                    "folderchanges");
                return true;
            }

            return false;
        }
        /// <summary>
        /// Builds the same key as AddDomainFolderSubscription after trimming one leading slash, so
        /// "/Docs" and "Docs" name one subscription.
        /// </summary>
        public static bool DeleteUserSubscriptionsByPath(string UserId, string path)
        {
            SingleUser user = FenlaLix.GetUserObject(new Guid(UserId));
            if (user == null)
                return false;
            if(path.StartsWith("/"))
                path = path.Substring(1);
            if (ClusterSettings.DeleteUserSetting(user.DomainId, path + "|" + UserId, "folder_subscription",null))
            {
             
                GladDBFileChangeLog.AddChangeLogEntry(NotificationDomain.ToString(),
                    "FolderChange",
                    UserId,
                    "delete",
                    path,
                    UserId, 
                    path,
                    "",
                    "",
                    "folderchanges");
                return true;
            }

            return false;
        }
        /// <summary>
        /// The id part comes from Guid.ToString(), which is lowercase and hyphenated. The lookup
        /// therefore finds a subscription only if it was added with the id string in that form.
        /// </summary>
        public static bool IsUserSubscribedToFolder(string path, Guid UserId)
        {
            SingleUser user = FenlaLix.GetUserObject(UserId);
            if (user == null)
                return false;
            if(path.StartsWith("/"))
                path = path.Substring(1);
            string userSetting = ClusterSettings.GetSingleUserSetting(user.DomainId, path + "|" + UserId.ToString(), "folder_subscription");
            return (!String.IsNullOrEmpty(userSetting));
        }
        /// <summary>
        /// Adding "/Docs/Reports" for user u1 stores key "Docs/Reports|u1" with value "u1". The
        /// Guid constructor throws when UserId is not a GUID string.
        /// </summary>
        public static bool AddDomainFolderSubscription(string UserId, string Path)
        {
            SingleUser user = FenlaLix.GetUserObject(new Guid(UserId));
            if (user == null)
            {
                Trace.WriteLine("[Sub][AddDomainFolderSubscription]" + UserId + "," + Path + ", user not found");
                return false;
            }
            if (Path.StartsWith("/"))
                Path = Path.Substring(1);

            if (ClusterSettings.AddOrUpdateUserSetting(user.DomainId, Path + "|" + UserId, UserId, "folder_subscription"))
            {
                Trace.WriteLine("[Sub][AddDomainFolderSubscription]" + UserId + "," + Path + ", added");

                GladDBFileChangeLog.AddChangeLogEntry(NotificationDomain.ToString(), 
                    "FolderChange", 
                    UserId, 
                    "add",
                    Path,
                    UserId,
                    Path,
                    "",
                    "",
                    "folderchanges");
                return (true);
            }

            return false;
        }
        /// <summary>
        /// These settings are stored under the user's own Guid instead of the domain, in key
        /// "folder_sub_setting", and Settings is stored and logged unchanged.
        /// </summary>
        public static bool AddOrUpdateUserFolderSubscriptionSettings(string UserId, string Settings)
        {
            SingleUser user = FenlaLix.GetUserObject(new Guid(UserId));
            if (user == null)
                return false;
            if (ClusterSettings.AddOrUpdateUserSetting(user.UserGuid, "folder_sub_setting", Settings, "sub_settings"))
            {
                GladDBFileChangeLog.AddChangeLogEntry(NotificationDomain.ToString(), 
                    "FolderSubSettingsChange", 
                    UserId, 
                    "updatesettings",
                    Settings, 
                    UserId, 
                    Settings,
                    "",
                    "",
                    "foldersubsettingschanges");
                return (true);
            }
            return (false);
        }
        /// <summary>
        /// Reads the value directly by Guid without looking the user up first.
        /// </summary>
        public static string GetUserFolderSubscriptionSettings(string UserId)
        {
            return ClusterSettings.GetSingleUserSetting(new Guid(UserId), "folder_sub_setting", "sub_settings");
        }
    }
}
