/*
 * Static helpers for the team folders a domain admin publishes. Domain-id overloads resolve the
 * admin id through GladCloudDomain.GetDomainAdminId and then call the Guid overloads. Those
 * overloads read folders and ACLs from ShareTable and fill each Share with per-folder values from
 * ClusterSettings, keyed by domain and DirLocation. Create and update pack option bits into a
 * marker expiration DateTime of 8888-08-08, and GetShareByLocation unpacks it again. Most methods
 * catch exceptions and report failure as null, false or an out Reason instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web;
using System.Diagnostics;


using VelteZo;

namespace user
{
    /// <summary>
    /// Every member is static and the class declares no fields, so calls share no state inside it.
    /// </summary>
    public class GladTeamFolderMgr
    {
        /// <summary>
        /// Lists every team folder published by the given publisher, then fills each one's quota,
        /// usage, visibility, IP, web-only, permission-sync and folder-creation options from
        /// ClusterSettings. If the ShareTable enumeration throws, the error is traced and the
        /// method returns null; a null enumeration result is also returned as null.
        /// </summary>
        public static List<Share> EnumPublishedFolders(Guid PublisherId)
        {
           
            List<Share> shares = null;

            try
            {
                shares = ShareTable.EnumTeamFolders(PublisherId);
            }
            catch (Exception exp)
            {
                Trace.WriteLine("[EnumPublishedFolders]Enum-excep:" + PublisherId.ToString() + "," + exp.Message);
                return null;
            }

            if (shares != null)
            {
                foreach (Share s in shares)
                {
                    // An empty or missing setting leaves Quota at the value ShareTable loaded.
                    // Non-numeric text makes long.Parse throw, and nothing in this method catches
                    // that.
                    string quota = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_quota");
                    if (!String.IsNullOrEmpty(quota)) s.Quota = long.Parse(quota);

                    string used = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_used");
                    if (!String.IsNullOrEmpty(used)) s.Used = long.Parse(used);

                    // Boolean options fall back to false when the setting is absent.
                    s.HideDenied = ClusterSettings.GetUserBooleabValue(s.DomainId, s.DirLocation, false, "teamfolder_hide_deniedfolder");

                    s.WhiteIPList = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_ip_whitelist");

                    s.WebOnly = ClusterSettings.GetUserBooleabValue(s.DomainId, s.DirLocation, false, "teamfolder_webonly");

                    // The permission-sync host and local location are kept as raw setting strings,
                    // with no parsing.
                    s.SyncPermHost = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_sa");

                    s.SyncPermLoc = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_localloc");

                    s.DenyFolderCreation = ClusterSettings.GetUserBooleabValue(s.DomainId, s.DirLocation, false, "teamfolder_denyfoldercreation");

                }

            
              
             
            }

            return shares;
        }


        /// <summary>
        /// Same as EnumPublishedFolders(Guid), but it leaves out folders whose name or location
        /// contains GladBackupMgr.DevBackupRootName. It builds a new list, so skipped folders are
        /// also never decorated with settings.
        /// </summary>
        public static List<Share> EnumPublishedFoldersEx(Guid PublisherId)
        {

            List<Share> shares = null;

            try
            {
                shares = ShareTable.EnumTeamFolders(PublisherId);
            }
            catch (Exception exp)
            {
                Trace.WriteLine("[EnumPublishedFolders]Enum-excep:" + PublisherId.ToString() + "," + exp.Message);
                return null;
            }

            if (shares != null)
            {
                List<Share> returnlist = new List<Share>();
                foreach (Share s in shares)
                {
                    // Contains is an ordinal, case-sensitive substring test on both the share name
                    // and its directory location.
                    if (s.ShareName.Contains(GladBackupMgr.DevBackupRootName) 
                        || s.DirLocation.Contains(GladBackupMgr.DevBackupRootName))
                    {
                        continue;
                    }

                    string quota = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_quota");
                    if (!String.IsNullOrEmpty(quota)) s.Quota = long.Parse(quota);

                    string used = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_used");
                    if (!String.IsNullOrEmpty(used)) s.Used = long.Parse(used);

                    s.HideDenied = ClusterSettings.GetUserBooleabValue(s.DomainId, s.DirLocation, false, "teamfolder_hide_deniedfolder");

                    s.WhiteIPList = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_ip_whitelist");

                    s.WebOnly = ClusterSettings.GetUserBooleabValue(s.DomainId, s.DirLocation, false, "teamfolder_webonly");

                    s.SyncPermHost = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_sa");

                    s.SyncPermLoc = ClusterSettings.GetSingleUserSetting(s.DomainId, s.DirLocation, "teamfolder_localloc");

                    s.DenyFolderCreation = ClusterSettings.GetUserBooleabValue(s.DomainId, s.DirLocation, false, "teamfolder_denyfoldercreation");

                    returnlist.Add(s);

                }

                // The filtered list replaces the enumeration result, so the caller sees only
                // non-backup folders.
                shares = returnlist;
            }

            return shares;
        }

        //Make sure all shares assigned to users are not in expired mode
        static List<ShareForSys> MergeForSameShareId(List<ShareForSys> shares)
        {
            // Collapses ACL-style entries for the same share into one entry with the rights left
            // after allows and denies are combined. It changes the caller's list: consumed entries
            // get ShareUid set to Guid.Empty and are removed. A null or empty list is returned as
            // is (null stays null); otherwise a new list is returned.
            List<ShareForSys>  returnList = new List<ShareForSys> ();


            if (shares == null ||  shares.Count == 0)
            {
                return shares;
            }

            int i = 0;
            int beginCount = shares.Count;
            int currentCount = 0;

            // Each outer pass takes shares[i] as the group key. Allow entries are OR-ed in first,
            // then deny entries clear rights. Example for share A: allow read, allow write, deny
            // write → read on, write on, then write off → A is returned read-only.
            while (i < shares.Count)
            {
                Guid ShareId = shares[i].ShareUid;

                ShareForSys sharefs = new ShareForSys();

                // The merged entry is always an allow entry, and it starts with no rights until
                // matching allow entries grant them.
                sharefs.AllowDeny = true;
                sharefs.CanRead = false;
                sharefs.CanWrite = false;
                sharefs.Config = shares[i].Config;
                sharefs.CreateDate = shares[i].CreateDate;
                sharefs.Dir = shares[i].Dir;
                sharefs.DomainId = shares[i].DomainId;
                sharefs.Expiration = shares[i].Expiration;
                sharefs.PublisherId = shares[i].PublisherId;
                sharefs.ShareName = shares[i].ShareName;
                sharefs.ShareUid = shares[i].ShareUid;


                for (int j = i; j < shares.Count; j++)
                {
                    // An entry whose Expiration is now or in the past is skipped. It is not marked
                    // as consumed, so it stays in the list.
                    if ((shares[j].Expiration.Subtract(DateTime.Now)).Ticks <= 0)
                    {
                        continue;
                    }

                    if (shares[j].AllowDeny == true && shares[j].ShareUid == ShareId)
                    {
                        if (shares[j].CanRead == true)
                        {
                            sharefs.CanRead = true;
                        }
                        
                        if (shares[j].CanWrite == true)
                        {
                            sharefs.CanWrite = true;
                        }

                        // CanShare is not combined. It takes the last matching entry's value, and
                        // the deny pass below can overwrite it.
                        sharefs.CanShare = shares[j].CanShare;
                        // Guid.Empty marks the entry as consumed for the removal loop below.
                        // Removal waits until both passes finish so that indices stay valid while
                        // scanning.
                        shares[j].ShareUid = Guid.Empty;
                    }
                }


                //Do the deny for the single user

                for (int j = i; j < shares.Count; j++)
                {
                    // The deny pass uses the same expiry rule and only looks at entries from i
                    // onward, like the allow pass.
                    if ((shares[j].Expiration.Subtract(DateTime.Now)).Ticks <= 0)
                    {
                        continue;
                    }


                    if (shares[j].AllowDeny == false && shares[j].ShareUid == ShareId)
                    {
                        if (shares[j].CanRead == true)
                        {
                            // A deny with CanRead set removes read, and a deny with CanWrite set
                            // removes write. Deny flags that are false leave the allowed rights
                            // unchanged.
                            sharefs.CanRead = false;
                        }
                        if (shares[j].CanWrite == true)
                        {
                            sharefs.CanWrite = false;
                        }
                        sharefs.CanShare = shares[j].CanShare;
                        shares[j].ShareUid = Guid.Empty;
                    }
                }


                // Walks backwards so RemoveAt does not shift entries that have not been checked
                // yet. Any entry from i onward whose ShareUid is already Guid.Empty is removed
                // too.
                for (int j = shares.Count - 1; j >= i; j--)
                {
                    if (shares[j].ShareUid == Guid.Empty)
                    {
                        shares.RemoveAt(j);
                    }
                }

                // If shares[i] was consumed, removal has moved the next unprocessed entry into
                // slot i, so i stays. If it survived (an expired entry of this share), i moves
                // past it.
                if (i < shares.Count && shares[i].ShareUid == ShareId)
                {
                    i++;
                }

                // A share with no read and no write left after the deny pass is left out of the
                // result.
                if (sharefs.CanRead == true || sharefs.CanWrite == true)
                {
                    returnList.Add(sharefs);
                }

                currentCount++;

                // Guard that ends the loop after one more pass than the list's starting count.
                if (currentCount > beginCount)
                {
                    break;
                }
                
            }

            return returnList;

        }

        //Pulled from the List of Teamfolders Published to user
        public static List<ShareForSys> GetTeamFoldersPubloshedToUser(Guid UserId)
        {
            // Calls this node's namespace service with an identity ticket for this user.
            // Returns null when the call reports failure.
            string Ticket = AccessTicket.GetIdentityTicket(0, UserId);
            // The client is pointed at this node's namespace server before the call; UserId is
            // sent as its string form.
            WcfClientLibStorage cl = new WcfClientLibStorage(Ticket, null);
            cl.UserEndPoint = LoadBalancer.LocalNamespaceServer;
            ShareForSysResult result = cl.GetPublishedFolders(UserId.ToString());
            if (result == null || result.Success == false) return null;
            return result.ShareList;
        }



        /// <summary>
        /// Returns ShareUID when ShareTable reports the rename succeeded, and null otherwise.
        /// Reason holds the exception message only when the update threw; a plain false result
        /// leaves it empty.
        /// </summary>
        public static string UpdateTeamFolderName(string ShareUID, string Name, out string Reason)
        {
            Reason = "";

            try
            {
                if (ShareTable.UpdateTeamFolderName(ShareUID, Name)) return ShareUID;
            }
            catch (Exception exp)
            {
                Reason = exp.Message;
            }

            return null;
        }

        //0-0-16
        public static string UpdateTeamFolder(string ShareUID, string Name, string DirLocation, bool WillExpire, long Minutes, out string Reason)
        {
            Reason = "";

          

            // Locations under the peer-share root folder are refused before anything is written.
            if (DirLocation.StartsWith("/" + Common.PeerShareFolderGuidString) == true)
            {
                Reason = FAILED_REASON.PEER_SHARE_ROOT_NOT_SUPPORTED.ToString("f");
                return null;
            }


            // Encodes options into the expiry DateTime. Bit 64 of Minutes selects minute 1 instead
            // of 8, and the remaining bits become the seconds. Example: Minutes = 76 (64+8+4) →
            // 8888-08-08 08:01:12.
            int BitSettings = 8;
            if ((Minutes & 64) != 0)
            {
                BitSettings = 1;
                Minutes &= ~64;
            }

            // After bit 64 is cleared, Minutes must be 0 to 59. Otherwise the DateTime constructor
            // throws before the try block, so the exception reaches the caller and Reason is not
            // set.
            DateTime Expire = new DateTime(8888, 8, 8, 8, BitSettings, (int)Minutes);

            try
            {
                // Reason stays empty when ShareTable returns false without throwing.
                if (ShareTable.UpdateTeamFolder(ShareUID, Name, DirLocation, WillExpire, Expire)) return ShareUID;
            }
            catch (Exception exp)
            {
                Reason = exp.Message;
            }

            return null;
        }

        //2-28-12
        public static string AddTeamFolder(string DomainId, string Name, string DirLocation, bool WillExpire, long Minutes, out string Reason)
        {
            string ShareUID = null;

            string AdminId = GladCloudDomain.GetDomainAdminId(DomainId);

            Reason = "";

            // Without an admin id there is no publisher to create the folder under.
            if (String.IsNullOrEmpty(AdminId))
            {
                Reason = "Failed to get team account information";
                return null;
            }

            if (DirLocation.StartsWith("/" + Common.PeerShareFolderGuidString) == true)
            {
                Reason = FAILED_REASON.PEER_SHARE_ROOT_NOT_SUPPORTED.ToString("f");
                return null;
            }

            int BitSettings = 8;
            if ((Minutes & 64) != 0)
            {
                BitSettings = 1;
                Minutes &= ~64;
            }

            // Same encoding as UpdateTeamFolder. An out-of-range Minutes throws here, outside the
            // try block.
            DateTime Expire = new DateTime(8888, 8, 8, 8, BitSettings, (int)Minutes);

            try
            {
                // Malformed AdminId or DomainId strings make the Guid constructors throw inside
                // the try, and the error is reported through Reason.
                Guid id = ShareTable.AddTeamFolder(Name, new Guid(AdminId), DirLocation, WillExpire, Expire, new Guid(DomainId));
                ShareUID = id.ToString();

                // Automatically start backup for new team folders that are created in the system from 02-25-2015

                // If a config value exists and is set as true, backup for new team folders will be enabled automatically

                bool devBackupEnabled = ClusterSettings.GetBooleanValue("AllowBackupNewTeamFolders", false, "backup_settings");

                // Automatic backup runs only when the cluster-wide AllowBackupNewTeamFolders value
                // in backup_settings is true; it defaults to false.
                if (devBackupEnabled)
                {                   

                    Result resultBackupStart = GladBackupMgr.StartBackup(id);

                    // A failed backup start is only traced. The folder stays created and its id is
                    // still returned.
                    if (resultBackupStart == null)
                    {
                        Trace.WriteLine("Failed to enable backup for the team folder at " + DirLocation + " Id: " + ShareUID);
                    }
                    else if (!resultBackupStart.Success)
                    {
                        Trace.WriteLine("Failed to enable backup for the team folder at " + DirLocation + " Id: " + ShareUID + " Reason:" + resultBackupStart.Reason);
                    }
                }

                return ShareUID;
            }
            catch (Exception exp)
            {
                Reason = exp.Message;
            }

            return null;
        }




        /// <summary>
        /// Adds one ACL row and returns true unless ShareTable throws. Any failure, including a
        /// malformed DomainId, gives false with no reason. The rights are passed to
        /// ShareTable.AddTeamFolderAcl as write first, then read, so keep that order when either
        /// signature changes.
        /// </summary>
        public static bool AddTeamFolderACL(string DomainId, Guid UserGuid, Guid ShareGuid,  bool AllowDeny,  bool CanRead, bool CanWrite)
        {
            try
            {
                ShareTable.AddTeamFolderAcl(ShareGuid, UserGuid, AllowDeny, CanWrite, CanRead, new Guid(DomainId));
                return true;
            }
            catch (Exception)
            { }

            return false;

        }


        /// <summary>
        /// Domain-id entry point for EnumPublishedFolders(Guid). The try also catches exceptions
        /// that escape the inner call, such as long.Parse failing on a stored quota, and turns them
        /// into null.
        /// </summary>
        public static List<Share> EnumPublishedFolders(string DomainId)
        {
            
            string AdminId = GladCloudDomain.GetDomainAdminId(DomainId);
            if (String.IsNullOrEmpty(AdminId))
            {
                Trace.WriteLine("[EnumPublishedFolders]can not find admin id:" + DomainId);
                return null;
            }


            try
            {
                return EnumPublishedFolders(new Guid(AdminId));
            }
            catch (Exception exp)
            {
                Trace.WriteLine("[EnumPublishedFolders]excep:" + DomainId + "," + exp.Message);

            }

            return null;

        }


        /// <summary>
        /// Domain-id entry point for the backup-filtered listing, with the same null-on-failure
        /// handling as EnumPublishedFolders(string).
        /// </summary>
        public static List<Share> EnumPublishedFoldersEx(string DomainId)
        {

            string AdminId = GladCloudDomain.GetDomainAdminId(DomainId);
            if (String.IsNullOrEmpty(AdminId))
            {
                Trace.WriteLine("[EnumPublishedFolders]can not find admin id:" + DomainId);
                return null;
            }


            try
            {
                return EnumPublishedFoldersEx(new Guid(AdminId));
            }
            catch (Exception exp)
            {
                Trace.WriteLine("[EnumPublishedFolders]excep:" + DomainId + "," + exp.Message);

            }

            return null;

        }


        /// <summary>
        /// Finds a folder by location under the domain admin and decodes its option flags. Returns
        /// null when the admin is missing, nothing is found or the lookup throws.
        /// </summary>
        public static Share GetShareByLocation(string DomainId, string DirLocation)
        {
            string AdminId = GladCloudDomain.GetDomainAdminId(DomainId);
            if (String.IsNullOrEmpty(AdminId))
            {
                Trace.WriteLine("[GetShareByLocation]can not find admin id:" + DomainId + "," + DirLocation);
                return null;
            }

            // Locations are matched with a leading slash, so "team/a" is looked up as "/team/a".
            if (!DirLocation.StartsWith("/")) DirLocation = "/" + DirLocation;

            try
            {
                Share s = ShareTable.GetShareByLocation(new Guid(AdminId), DirLocation);

                // Flags are decoded only when ExpireTime carries the 8888-08-08 marker date
                // written by AddTeamFolder/UpdateTeamFolder. Other dates leave these Share
                // properties as loaded.
                if (s != null && s.ExpireTime.Year == 8888 && s.ExpireTime.Month == 8 && s.ExpireTime.Day == 8)
                {
                    // Second bits: 1 disables sharing, 4 enables CIFS, 8 disables cache, 16
                    // enables permission sync, 32 enables importing allowed users. Example: second
                    // 20 (16+4) → SyncPerm and EnableCifs on, sharing on, cache and import off.
                    long BitSetting = s.ExpireTime.Second;
                    if ((BitSetting & 1) != 0) s.EnableSharing = false;
                    else s.EnableSharing = true;

                    if ((BitSetting & 4) != 0) s.EnableCifs = true;
                    else s.EnableCifs = false;

                    if ((BitSetting & 8) != 0) s.DisableCache = true;
                    else s.DisableCache = false;

                    if ((BitSetting & 16) != 0) s.SyncPerm = true;
                    else s.SyncPerm = false;

                    if ((BitSetting & 32) != 0) s.ImportAllowedUser = true;
                    else s.ImportAllowedUser = false;


                    // Minute 1 comes from bit 64 of Minutes at write time and turns sharing at the
                    // folder root off; minute 8 leaves it on.
                    if (s.ExpireTime.Minute == 1) s.EnableSharingRoot = false;
                    else s.EnableSharingRoot = true;

                }

                return s;
            }
            catch (Exception exp)
            {
                Trace.WriteLine("[GetShareByLocation]excep:" + DomainId + "," + DirLocation + "," + exp.Message);

            }

            return null;
        }


        /// <summary>
        /// An empty id counts as already deleted and returns true. A missing admin id returns
        /// false. Otherwise folder settings are cleared first and the folder row is deleted after
        /// that.
        /// </summary>
        public static bool DeleteTeamFolder(string DomainId, Guid TeamFolderId)
        {
            if (TeamFolderId == Guid.Empty) return true;

            string AdminId = GladCloudDomain.GetDomainAdminId(DomainId);
            if (String.IsNullOrEmpty(AdminId)) return false;

          

            try
            {
                // A null listing returns false before anything is deleted. An exception in this
                // block is swallowed, and the method still goes on to delete the folder row.
                List<Share> shares = EnumPublishedFolders(new Guid(AdminId));
                if (shares == null) return false;

                foreach (Share s in shares)
                {
                    if (s.ShareUid.Equals(TeamFolderId))
                    {
                        // Per-folder settings are keyed by domain and the folder's DirLocation, so
                        // they are only cleared when the id is found in the admin's listing.
                        ClusterSettings.DeleteUserSetting(new Guid(DomainId), s.DirLocation, "teamfolder_quota", null);
                        ClusterSettings.DeleteUserSetting(new Guid(DomainId), s.DirLocation, "teamfolder_hide_deniedfolder", null);
                        ClusterSettings.DeleteUserSetting(new Guid(DomainId), s.DirLocation, "teamfolder_ip_whitelist", null);
                        ClusterSettings.DeleteUserSetting(new Guid(DomainId), s.DirLocation, "teamfolder_webonly", null);
                        ClusterSettings.DeleteUserSetting(new Guid(DomainId), s.DirLocation, "teamfolder_retention_keepdays", null);
                        ClusterSettings.DeleteUserSetting(new Guid(DomainId), s.DirLocation, "teamfolder_autodel_days", null);
                        ClusterSettings.DeleteUserSetting(new Guid(DomainId), s.DirLocation, "teamfolder_denyfoldercreation", null);


                        //Delete Personal Folder of this Teamfolder
                        try
                        {
                            // Workspace folder entries are stored under the share id, not the
                            // domain. Errors while clearing them are ignored so the folder
                            // deletion still runs.
                            List<NamedValue> values = ClusterSettings.GetUserSettings(s.ShareUid, "workspace_folders");
                            if (values != null)
                            {
                                foreach (NamedValue nv in values)
                                    ClusterSettings.DeleteUserSetting(s.ShareUid, nv.Name, "workspace_folders", null);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        break;
                    }
                }


            }

            catch (Exception)
            {
            
            }

            try
            {
                //Delete Teamfolder
                ShareTable.DeleteTeamFolder(TeamFolderId, new Guid(AdminId));
                // True means ShareTable.DeleteTeamFolder did not throw. The settings cleanup may
                // have been skipped or only partly done.
                return true;
            }
            catch (Exception)
            {

            }
            

            return false;
        }


        

        /// <summary>
        /// Renames through ShareTable. Returns true unless that call throws; any exception becomes
        /// false.
        /// </summary>
        public static bool RenameTeamFolder(Guid TeamFolderId, string NewName)
        {

            try
            {
                ShareTable.RenameShare(TeamFolderId, NewName);
                return true;
            }
            catch (Exception)
            { }

            return false;

        }


        /// <summary>
        /// Resets the folder's ACLs through ShareTable. Returns true unless that call throws.
        /// </summary>
        public static bool ResetTeamFolderAcs(Guid TeamFolderId)
        {
            try
            {
                ShareTable.ResetTeamFolderAcls(TeamFolderId);
                return true;
            }
            catch (Exception)
            { 
            
            }

            return false;
        }
      

        /// <summary>
        /// Removes one user's ACL on a folder; user id comes first, folder id second. Returns false
        /// only if ShareTable throws.
        /// </summary>
        public static bool RemoveTeamFolderACL(Guid UserGuid, Guid TeamFolderId)
        {
            try
            {
                ShareTable.DeleteTeamFolderAcl(UserGuid, TeamFolderId);
                return true;
            }
            catch (Exception)
            { }

            return false;
        }




        /// <summary>
        /// Linear search of the folder's ACLs for the user id. A failed ACL lookup gives the same
        /// false as having no entry.
        /// </summary>
        public static bool HasDirectAcl( Guid UserGuid, Guid TeamFolderId)
        {
            try
            {
                List<ShareACL> acls = GetTeamFolderAcls(TeamFolderId);

                if (acls == null || acls.Count == 0) return false;

                foreach (ShareACL acl in acls)
                {
                    if (acl.UserUid.Equals(UserGuid)) return true;
                }
            }
            catch (Exception)
            { }

            return false;

        }

        /// <summary>
        /// Returns the first ACL whose UserUid matches, or null when none matches or the lookup
        /// fails.
        /// </summary>
        public static ShareACL GetDirectAcl( Guid UserGuid, Guid TeamFolderId)
        {
            try
            {
                List<ShareACL> acls = GetTeamFolderAcls(TeamFolderId);

                if (acls == null || acls.Count == 0) return null;

                foreach (ShareACL acl in acls)
                {
                    if (acl.UserUid.Equals(UserGuid)) return acl;
                }
            }
            catch (Exception)
            { }

            return null;

        }



        /// <summary>
        /// Returns null on any ShareTable exception. The callers in this class treat null as "no
        /// entries" or failure.
        /// </summary>
        public static List<ShareACL> GetTeamFolderAcls( Guid TeamFolderId)
        {
            try
            {
                return ShareTable.GetTeamFolderAcls(TeamFolderId);
            }

            catch (Exception)
            {
            }
            return null;

        }


        /// <summary>
        /// Fills display fields of su for an ACL id that is a group. Built-in group ids are
        /// compared case-insensitively, then named groups are checked, then proxied groups. An id
        /// matching none gets FirstName "Unknown", which GetTeamFolderPublishedUsers uses to drop
        /// the row.
        /// </summary>
        private static void GetUserInfoAsGroup(string GroupId, SingleUser su, Guid DomainId)
        {

            if (String.Compare(GroupId, GladGroupMgr.BUILTIN_EVERY_ADUSER, true) == 0)
            {
                su.Email = "[Built In Group]";
                su.FirstName = "All AD Users";
                su.LastName = "";
                return;
            }



            if (String.Compare(GroupId, GladGroupMgr.BUILTIN_EVERY_ONE, true) == 0)
            {
                su.Email = "[Built In Group]";
                su.FirstName = "Everyone";
                su.LastName = "";
                return;
            }

            string GroupName = GladGroupMgr.GetGroupName(DomainId, GroupId);

            if (String.IsNullOrEmpty(GroupName))
            {
                //Maybe it is Gateway Group
                ProxiedGroup pg = GladCloudDomain.GetProxiedGroupById(DomainId, GroupId);

                if (pg != null)
                {
                    su.Email = "N/A";
                    su.FirstName = "";
                    su.LastName = pg.m_GroupName;
                }

                else
                {
                    su.Email = "N/A";
                    su.FirstName = "Unknown";
                    su.LastName = "Unknown";
                }
            }

            else
            {
                su.Email = "N/A";
                su.FirstName = "[Group]";
                su.LastName = GroupName;
            }




        }

        /// <summary>
        /// A user that cannot be loaded counts as deleted. A non-GUID id makes the Guid constructor
        /// throw to the caller.
        /// </summary>
        protected static bool isUserDeleted(string UserId)
        {
            SingleUser sur = FenlaLix.GetUserObject(new Guid(UserId));
            if (sur == null) return true;
            return sur.IsDeleted;
        }

        /// <summary>
        /// Builds one display row per ACL entry of the folder. Names and email come from the ACL.
        /// Entries with no names are looked up as LDAP users. Entries with no email are treated as
        /// groups. Deleted users and unknown ids are dropped. Returns null only when the ACL list
        /// cannot be read.
        /// </summary>
        public static List<SingleUser> GetTeamFolderPublishedUsers(Share s, Guid DomainId)
        {
            Guid ShareId = s.ShareUid;

            List<ShareACL> acls = GetTeamFolderAcls(ShareId);
            if (acls == null) return null;

            List<SingleUser> suList = new List<SingleUser>();


            foreach (ShareACL acl in acls)
            {
                bool ldapUserFilled = false;

                SingleUser userRecord = new SingleUser();
                userRecord.OwnerDisplay = "";
                userRecord.FirstName = acl.FirstName;
                userRecord.LastName = acl.LastName;
                userRecord.UserGuid = acl.UserUid;
                userRecord.Email = acl.Email;
                userRecord.DefaultAvarta = "b";
                if (acl.CanRead == true) userRecord.ReadRight = "Checked";
                if (acl.CanWrite == true) userRecord.WriteRight = "Checked";

                // An ACL with AllowDeny false marks the row as TeamFolderOwner; this is done again
                // after the LDAP replacement below.
                if (acl.AllowDeny == false)
                {
                    userRecord.TeamFolderOwner = true;
                }

                // Only ACL rows with neither first nor last name are looked up in LDAP.
                if (userRecord.FirstName == null && userRecord.LastName == null)
                {
                    SingleUser ldapUser = FenlaLix.GetLDAPUser(DomainId, acl.UserUid.ToString());

                    if (ldapUser != null)  //It is a ladpuser
                    {
                        // The LDAP object replaces the ACL-built record, so rights, avatar, owner
                        // flag and IsADUser are set on it again. Its UserGuid now comes from LDAP.
                        userRecord = ldapUser;
                        if (acl.CanRead == true) userRecord.ReadRight = "Checked";
                        if (acl.CanWrite == true) userRecord.WriteRight = "Checked";

                        ldapUserFilled = true;
                        // An LDAP entry with first name "[Group]" is shown as a group with the
                        // owner control hidden.
                        if(userRecord.FirstName == "[Group]")
                        {
                            userRecord.DefaultAvarta = "G";
                            userRecord.OwnerDisplay = "display:none;";
                        }
                        else
                        {
                            userRecord.DefaultAvarta = "M";
                        }

                        if (acl.AllowDeny == false)
                        {
                            userRecord.TeamFolderOwner = true;
                        }

                        userRecord.IsADUser = true;
                    }
                }


                if (ldapUserFilled == false)
                {
                   
                    if (String.IsNullOrEmpty(userRecord.Email) == true)
                    {
                        // An empty email is read as a group id, and the record is filled from
                        // group data. Its FirstName then becomes "[Built In Group]" text,
                        // "[Group]", "" or "Unknown".
                        GetUserInfoAsGroup(userRecord.UserGuid.ToString(), userRecord, DomainId);

                        if (userRecord.FirstName == "Unknown")
                        {
                            continue;
                        }



                        userRecord.DefaultAvarta = "G";
                        userRecord.OwnerDisplay = "display:none;";
                    }
                
                    else
                    {
                        try
                        {
                            // A failure while checking deletion is ignored, and the user stays in
                            // the list.
                            if (isUserDeleted(userRecord.UserGuid.ToString()) == true)
                            {
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }


                // Owner takes precedence over write, and write over read. Example: a writable ACL
                // of an LDAP user gets "NTFS Permission", and a writable local user gets
                // "readwrite". Rows with no write and no owner flag, even with no read, get
                // "readonly".
                if (acl.Owner == true)
                {
                    userRecord.AbbrevClass = "owner";
                    userRecord.OwnerRight = "checked";
                }
                else if (acl.CanWrite == true)
                {
                    if (userRecord.IsADUser == true) userRecord.AbbrevClass = "NTFS Permission";
                    else userRecord.AbbrevClass = "readwrite";
                }
                else
                {
                    userRecord.AbbrevClass = "readonly";
                }

                // Group rows (avatar "G") skip the change-subscription lookup.
                if (userRecord.DefaultAvarta != "G")
                {
                    if (FolderChangesSubscriptionMgr.IsUserSubscribedToFolder(s.DirLocation, userRecord.UserGuid) == true)
                        userRecord.SubscribeChangeCheck = "checked";
                    else userRecord.SubscribeChangeCheck = "";

                }

     
                suList.Add(userRecord);

            }

            return suList;
        }


        /// <summary>
        /// Returns the first folder whose name equals TeamFolderName under String.Compare's
        /// case-sensitive comparison, or null if there is none or the listing fails.
        /// </summary>
        public static Share GetTeamFolderByName(string DomainId, string TeamFolderName)
        {
            List<Share> allTeamFolders = EnumPublishedFolders(DomainId);

            if (allTeamFolders == null) return null;

            foreach (Share share in allTeamFolders)
            {
                if (String.Compare(TeamFolderName, share.ShareName) == 0) return share;
            }

            return null;
        }

        /// <summary>
        /// Parses the id and reads the share. A malformed id or a lookup error gives null.
        /// </summary>
        public static Share GetTeamFolder(string DomainId, string TeamFolderId)
        {
            try
            {
                return ShareTable.GetShare(new Guid(TeamFolderId));
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Guid overload of GetTeamFolder, with the same null-on-exception behaviour.
        /// </summary>
        public static Share GetTeamFolder(Guid TeamFolderId)
        {
            try
            {
                return ShareTable.GetShare(TeamFolderId);
            }
            catch (Exception)
            {
            }
            return null;
        }


        /// <summary>
        /// Asks the current node's namespace server, with an identity ticket for the domain admin,
        /// which folders are published to UserId. Then it returns the domain's folders whose ids
        /// the service flagged as owned. A failed service call returns null.
        /// </summary>
        public static List<Share> UserOwnsTeamFolder(string DomainId, string UserId)
            
        {
            string Ticket = AccessTicket.GetIdentityTicket(0, new Guid(GladCloudDomain.GetDomainAdminId(DomainId)));
            WcfClientLibStorage cl = new WcfClientLibStorage(Ticket, null);
            cl.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            ShareForSysResult result = cl.GetPublishedFolders(UserId);
            
            if (result == null || result.Success == false) return null;

            //Collect ids of the shares the user owns
            Dictionary<Guid, Guid> ShareIdListForUser = new Dictionary<Guid, Guid> ();

            foreach (ShareForSys sh in result.ShareList)
            {
                if (sh.Owner == true)
                {
                    ShareIdListForUser[sh.ShareUid] = sh.ShareUid;
                }
            }

            List<Share> all = null;

            all = EnumPublishedFolders(DomainId);

            List<Share> o = new List<Share> ();

            // Folders come from EnumPublishedFolders(DomainId), so the owned ids only count for
            // folders this domain's admin publishes.
            foreach (Share s in all)
            {
                if (ShareIdListForUser.ContainsKey(s.ShareUid)) o.Add(s);

            }

            return o;
        }



        /// <summary>
        /// True when Folder is an owned team folder's location or lies below it. Example: with
        /// location "/team/a", "/team/a" and "/team/a/x" match, but "/team/abc" does not, because
        /// its remainder "bc" does not start with "/".
        /// </summary>
        public static bool IsFolderOwnedByUser(string DomainId, string UserId, string Folder)

        {
            List<Share> TeamFolders = UserOwnsTeamFolder(DomainId, UserId);

            // A failed lookup and owning no folders both give false.
            if (TeamFolders == null || TeamFolders.Count == 0) return false;

            foreach (Share teamfolder in TeamFolders)
            {
                if (Folder.StartsWith(teamfolder.DirLocation))
                {
                 
                    string rest = Folder.Substring(teamfolder.DirLocation.Length);

                    if (String.IsNullOrEmpty(rest)) return true;

                    if (rest.StartsWith("/")) return true;

                }


            }

            return false;
        }



        /// <summary>
        /// Parses signup XML into a SignupInfo, copies its fields into a VelteZoDescriptor and
        /// returns the descriptor's XML in result.Context. Success is set only after serialization
        /// completes; any exception leaves only Reason set.
        /// </summary>
        public static Result ConvertFromSignupInfoToStorageDescriptor(string EndPoint, string sinfo, string Name)
        {

            Result result = new Result();

            try
            {



                VelteZo.SignupInfo signupinfo = new VelteZo.SignupInfo();
                signupinfo.fromXml(sinfo);

                VelteZoDescriptor sdescriptor = new VelteZoDescriptor();

                sdescriptor.AccessKeyId = signupinfo.AccessKeyId;
                sdescriptor.SecretKey = signupinfo.SecretKey;
                sdescriptor.Bucket = signupinfo.Bucket;
                sdescriptor.Folder = signupinfo.Folder;
                sdescriptor.VendorData = signupinfo.VendorData;

                // Optional fields are copied only when non-empty, so the descriptor keeps its own
                // values otherwise.
                if (!String.IsNullOrEmpty(signupinfo.FileSvr))
                {
                    sdescriptor.FileSvr = signupinfo.FileSvr;
                }

                if (!String.IsNullOrEmpty(signupinfo.SysShare))
                {
                    sdescriptor.SysShare = signupinfo.SysShare;
                }

                // The signup AuthUrl is stored as the descriptor's AccessPoint.
                if (!String.IsNullOrEmpty(signupinfo.AuthUrl))
                {
                    sdescriptor.AccessPoint = signupinfo.AuthUrl;
                }

                sdescriptor.StorageRegion = signupinfo.StorageRegion;
                sdescriptor.UserName = signupinfo.UserName;

                sdescriptor.InplaceVersioned = signupinfo.InplaceVersioned;


                // The service type is fixed, whatever the signup data says.
                sdescriptor.ServiceType = (int)ServiceClass.TallanorCloudStor;
                sdescriptor.Endpoint = EndPoint;

                // An empty service GUID in the signup data is replaced with Common.VelteZoGuid
                // before it is copied.
                if (signupinfo.ServiceGuid == Guid.Empty) signupinfo.ServiceGuid = Common.VelteZoGuid;

                sdescriptor.Guid = signupinfo.ServiceGuid.ToString();

                sdescriptor.Name = Name;

                string xml = sdescriptor.toXml();

                result.Context = xml;
                result.Success = true;

            }
            catch (Exception exp)
            {
                result.Reason = exp.Message;

            }

            return result;
        }






     
    }
}
