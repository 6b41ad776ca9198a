/*
 * Decides, for one internal user, which folder change events belong in that user's notification
 * email and how their paths are shown. CanAddChange, called from the base class's AddChange, runs
 * three tests in order: the operator must not be this user, AllowedAction must pass the action
 * against the six flags read by LoadFilter, and HasPermission must find read or list access on the
 * changed item's folder. TranslatePath later rewrites paths owned by others so they appear under
 * the team folder that holds them. Team folder lists, the suffix flag and permission answers are
 * cached, and each cache is refreshed when the summed team configuration change numbers of the
 * user and the domain move.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security;
using System.Linq;
using System.Diagnostics;
using System.Web;

using System.IO;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;

namespace user
{
    //subscribe to folder change event

    public class UserSubscribed : FileChangeSubscriberUser
    {
        /// <summary>
        /// Must be set before use: the permission, path, identity and team folder members
        /// dereference it without a null check.
        /// </summary>
        public SingleUser mUser = null;
        /// <summary>
        /// Read/list answers keyed by '&lt;owner user id&gt;/&lt;parent folder&gt;', so every file
        /// in one folder shares one entry; HasPermission replaces the whole dictionary when
        /// mChangeNo no longer matches.
        /// </summary>
        Dictionary<string, FolderACL>
            mPermsCache = new Dictionary<string, FolderACL>();
        /// <summary>
        /// Change-number sum that the permission cache was built under.
        /// </summary>
        long mChangeNo = 0;


        /// <summary>
        /// Team folders published to this user, refetched by GetTeamFolders when the list is null
        /// or mTeamFolderChangeNo is stale.
        /// </summary>
        private List<ShareForSys> mTeamFolders = null;
        private long mTeamFolderChangeNo = 0;


        /// <summary>
        /// Cached answer of AppendTeamFolder, valid while mAppendChangeNo equals the current
        /// change-number sum.
        /// </summary>
        private bool mAppendTeamFolder = true;
        private long mAppendChangeNo = 0;

        //subscription settings
        private bool AllowUpdateFile = true;
        private bool AllowDeleteFiles = true;
        /// <summary>
        /// Access events default to off; even so, AllowedAction lets an access event through when
        /// HasSetting is false and its Note is 'share'.
        /// </summary>
        private bool AllowAccessFile = false;
        private bool AllowCreateFolder = true;
        private bool AllowDeleteFolder = true;
        private bool AllowRenameMove = true;
        private bool HasSetting = false;   //if false, except Access, True for others



        /// <summary>
        /// Returns the cached list unless it is null or the sum of the user's and the domain's
        /// change numbers differs from the stored sum; either case triggers a fresh fetch.
        /// TranslatePath handles a null or empty result.
        /// </summary>
        public List<ShareForSys> GetTeamFolders()
        {
            long change = GladCloudDomain.GetTeamConfigureChangeNo(mUser.UserGuid) + GladCloudDomain.GetTeamConfigureChangeNo(mUser.DomainId);

            if (mTeamFolders != null)
            {
                if (change == mTeamFolderChangeNo)
                    return mTeamFolders;
                
            }

            mTeamFolderChangeNo = change;

            mTeamFolders = GladTeamFolderMgr.GetTeamFoldersPubloshedToUser(mUser.UserGuid);

            return mTeamFolders;
        }


        /// <summary>
        /// False on the Servo edition; otherwise true unless the domain's group policy sets
        /// RemoveTeamFolderSuffix@4 to 'true' in any letter case. The setting is read again only
        /// when the change-number sum moves.
        /// </summary>
        public bool AppendTeamFolder
        {
            get
            {
                if (TallanorCloud.IsServoEdition())
                    return false;

                long change = GladCloudDomain.GetTeamConfigureChangeNo(mUser.UserGuid) + GladCloudDomain.GetTeamConfigureChangeNo(mUser.DomainId);

                if (change == mAppendChangeNo)
                    return mAppendTeamFolder;

                mAppendChangeNo = change;
                string settingStr = ClusterSettings.GetSingleUserSetting(mUser.DomainId,"RemoveTeamFolderSuffix@4","group_policy");

                if(!string.IsNullOrEmpty(settingStr) && string.Compare(settingStr,"true",true)==0)

                    mAppendTeamFolder = false;
                else
                    mAppendTeamFolder = true;

                return mAppendTeamFolder;

            }
        }


        /// <summary>
        /// Reads the user's stored subscription setting as newline-separated booleans in the order
        /// update file, delete files, access file, create folder, delete folder, rename/move. The
        /// value needs at least six parts, each accepted by bool.Parse, or the call throws. With no
        /// user or no stored setting the defaults and HasSetting = false stay.
        /// </summary>
        public void LoadFilter()
        {
            if (mUser == null)
            {
                Trace.WriteLine("[Sub][LoadFilter]no user");
                return;
            }

            string setting = FolderChangesSubscriptionMgr.GetUserFolderSubscriptionSettings(mUser.UserGuid.ToString());

            if (String.IsNullOrEmpty(setting))
            {
                Trace.WriteLine("[Sub][LoadFilter]no setting");
                return;
            }

            //six settings, split them

            this.HasSetting = true;
            string[] subsetting = setting.Split(new char[] { '\n' });
            AllowUpdateFile = bool.Parse(subsetting[0]);
            AllowDeleteFiles = bool.Parse(subsetting[1]);
            AllowAccessFile = bool.Parse(subsetting[2]);
            AllowCreateFolder = bool.Parse(subsetting[3]);
            AllowDeleteFolder = bool.Parse(subsetting[4]);
            AllowRenameMove = bool.Parse(subsetting[5]);

        }

        /// <summary>
        /// Matches the action string against the enum names. Access events pass when
        /// AllowAccessFile is true; when it is false they pass only if no setting was loaded and
        /// the Note equals 'share' ignoring case. Four rename and move actions share
        /// AllowRenameMove. Any action not listed here passes.
        /// </summary>
        public bool AllowedAction(ChangeEntry ce)
        {

            if (ce.Action == FileSysOperationType.accessfile.ToString())
            {
                if (this.AllowAccessFile == false)
                {
                    //the context is share (which means it is the recipient of the changes).
                    if (HasSetting == true)
                    {
                        Trace.WriteLine("[Sub][Noaccess]has seting");

                        return false;
                    }
                    else   //not set so default setting
                    {
                        if (String.IsNullOrEmpty(ce.Note) || String.Compare(ce.Note, "share", true) != 0)
                        //if a file is shared is it deemed as an receiver operation (need to look like owner operation) but if it is shared, it is a receiving operation.
                        {
                            Trace.WriteLine("[Sub][Noaccess]not share");
                            return false;
                        }
                        else
                        {
                            Trace.WriteLine("[Sub][Noaccess]share");
                        }
                    }
                }
            }
            else if (ce.Action == FileSysOperationType.updatefile.ToString())
            {
                if (this.AllowUpdateFile == false)
                    return false;
            }
            else if (ce.Action == FileSysOperationType.deletefile.ToString())
            {
                if (this.AllowDeleteFiles == false)
                    return false;
            }
            else if (ce.Action == FileSysOperationType.translatecreatefolder.ToString())
            {
                if (this.AllowCreateFolder == false)
                    return false;
            }
            else if (ce.Action == FileSysOperationType.translatedeletefolder.ToString())
            {
                if (this.AllowDeleteFolder == false)
                    return false;
            }
            else if (ce.Action == FileSysOperationType.translaterenametomovefolder.ToString())
            {
                if (this.AllowRenameMove == false)
                    return false;
            }
            else if (ce.Action == FileSysOperationType.translatemovetorenamefile.ToString())
            {
                if (this.AllowRenameMove == false)
                    return false;
            }
            else if (ce.Action == FileSysOperationType.renamefile.ToString())
            {
                if (this.AllowRenameMove == false)
                    return false;
            }
            else if (ce.Action == FileSysOperationType.movetofolder.ToString())
            {
                if (this.AllowRenameMove == false)
                    return false;
            }

                 
            return true;
                 
            
        }

        /// <summary>
        /// Admins and the owner (UserId equal to this user, ignoring case) pass at once. Otherwise
        /// the parent folder of Path is looked up, from the cache or from the storage service, and
        /// read or list access is enough. A failed or empty reply or any exception gives false; a
        /// path with no '/' gives true.
        /// </summary>
        public bool HasPermission(string UserId, string Path)
        {
            if (this.mUser.IsAdmin == true)
                return true;

            if (String.Compare(UserId, mUser.UserGuid.ToString(), true) == 0)
                return true;

            Trace.WriteLine("[Sub][HasPermission]:" + mUser.Email + "," + UserId + "," + Path);
            // Summing the domain's and the user's numbers means a move in either one clears the
            // cache, so changed access is fetched afresh.
            long change = GladCloudDomain.GetTeamConfigureChangeNo(mUser.DomainId) + GladCloudDomain.GetTeamConfigureChangeNo(mUser.UserGuid);
            if (change != mChangeNo)
            {
                mPermsCache = new Dictionary<string, FolderACL>();
                mChangeNo = change;
            }


            // Example: Path 'docs/plans/a.txt' gives pos 10, CachePath 'docs/plans' and key
            // '<UserId>/docs/plans'.
            int pos = Path.LastIndexOf('/');
            if (pos == -1)
            {
                Trace.WriteLine("[Sub][HasPermission]bad path:" + mUser.Email + "," + UserId + "," + Path);
                return true;
            }

            try
            {
                String CachePath = Path.Substring(0, pos);
                String key = UserId + "/" + CachePath;

                if (mPermsCache.ContainsKey(key))
                {
                    FolderACL tmpFa = mPermsCache[key];
                    if (tmpFa != null)
                    {
                        Trace.WriteLine("[Sub][HasPermission]cached:" + mUser.Email + "," + UserId + "," + Path + "," + tmpFa.CanRead + "," + tmpFa.CanList);
                        return (tmpFa.CanRead || tmpFa.CanList) ? true : false;
                    }
                }


                // Asks the local namespace server for UserId's ACL on the folder, using an
                // identity ticket issued for this recipient.
                VelteZo.WcfClientLibStorage proxy = new VelteZo.WcfClientLibStorage();
                proxy.UserEndPoint = LoadBalancer.LocalNamespaceServer;
                proxy.x_glad_token = AccessTicket.GetIdentityTicket(0, mUser.UserGuid);

                FolderAclResult far = proxy.Storage_GetUserFolderAcl(UserId, CachePath);
                if (far == null)
                {
                    Trace.WriteLine("[Sub][HasPermission]failed to get acl:" + mUser.Email + "," + UserId + "," + Path);
                    return false;
                }

                if (far.Success == false)
                {
                    Trace.WriteLine("[Sub][HasPermission]failed to get acl:" + mUser.Email + "," + UserId + "," + Path+","+far.Reason);
                    return false;
                }

                if (far.MetaList == null)
                {
                    Trace.WriteLine("[Sub][HasPermission]no acl:" + mUser.Email + "," + UserId + "," + Path+","+far.Reason);
                    return false;
                }

                // Only successful replies that carry an ACL are cached; failures are asked again
                // on the next call.
                mPermsCache[key] = far.MetaList;


                Trace.WriteLine("[Sub][HasPermission]non cached:" + mUser.Email + "," + UserId + "," + Path + "," + far.MetaList.CanRead + "," + far.MetaList.CanList);
                return (far.MetaList.CanRead || far.MetaList.CanList) ? true : false;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("[Sub][HasPermission]excep:" + mUser.Email + "," + UserId + "," + Path + "," + ex.Message + "," + ex.StackTrace);

            }

            return false;


        }
        /// <summary>
        /// The checks short-circuit, so the remote ACL lookup in HasPermission runs only for events
        /// made by someone else whose action passed the filter. Operator and email are compared
        /// ignoring case.
        /// </summary>
        public override bool CanAddChange(ChangeEntry ce)
        {
            if (String.Compare(ce.Oper, mUser.Email, true) == 0)
            {
                Trace.WriteLine("[Sub][CanAddChange]not allowed, same user:" + ce.Oper + "," + mUser.Email);
                return false;
            }

            if (!AllowedAction(ce))
            {
                Trace.WriteLine("[Sub][CanAddChange]not allowed:" + GetRecipientEmail() + "," + ce.Action);
                return false;
            }

            //check permission..an operation on ce.UserId,ce.Path
            if (!HasPermission(ce.UserId, ce.Path))
            {
                Trace.WriteLine("[Sub][CanAddChange]no permission:" + GetRecipientEmail() + "," + ce.Action);
                return false;
            }

            Trace.WriteLine("[Sub][CanAddChange]allowed:" + ce.Oper + "," + mUser.Email + "," + ce.Action + "," + ce.Path);

            return true;

            
           

        }

        public override Guid GetDomainId()
        {
            return mUser.DomainId;
        }
        public override Guid GetUserGuid()
        {
            return this.mUser.UserGuid;
        }
        public override string GetRecipientEmail()
        {
            return mUser.Email;
        }

        public override string GetSubject()
        {
            // The domain's branded product name, when present, prefixes the subject.
            string productName = GladBrandingMgr.GetProductName(this.GetDomainId());
            string subject = "Folder Change Notification";

            if (!String.IsNullOrEmpty(productName))
            {
                subject = productName + " Folder Change Notification";
            }

            return subject;
        }


        //if it is a team folder....add (Team Folder) suffix
        public override string TranslatePath(string UserId, string path)
        {

            // Admins and the path's owner see the path unchanged. Anyone else sees a path only
            // inside a team folder; null means no team folder matched, and GetCEString then drops
            // the event.
            if (this.mUser.IsAdmin)
            {
                Trace.WriteLine("[Sub][TranslatePath]admin:" + GetRecipientEmail() + "," + UserId + "," + path);
                return path;
            }

            if (String.Compare(UserId, mUser.UserGuid.ToString(), true) == 0)
            {
                Trace.WriteLine("[Sub][TranslatePath]admin:" + GetRecipientEmail() + "," + UserId + "," + path);
                return path;
            }
            
            List<ShareForSys> teamFolders = GetTeamFolders();
            if (teamFolders == null || teamFolders.Count == 0)
            {
                Trace.WriteLine("[Sub][TranslatePath]no team folder:" + GetRecipientEmail() + "," + UserId + "," + path);
                return null;
            }

            foreach (ShareForSys sfs in teamFolders)
            {

                string dir = sfs.Dir;
                // Dir may start with '/', but event paths are compared without one. Example: Dir
                // '/proj', path 'proj/a.txt' and share name 'Docs' give 'Docs (Team
                // Folder)/a.txt'.
                if (dir.StartsWith("/"))
                    dir = dir.Substring(1);

                // The first team folder in list order whose Dir prefixes the path wins.
                if (path.StartsWith(dir))
                {
                    string strRet = sfs.ShareName + " (Team Folder)" + path.Substring(dir.Length);

                    Trace.WriteLine("[Sub][TranslatePath]team folder:" + GetRecipientEmail() + "," + UserId + "," + path + "," + strRet);
                    return strRet;

                }
                else
                {
                    Trace.WriteLine("[Sub][TranslatePath]team folder not match:" + GetRecipientEmail() + "," + UserId + "," + path+","+dir);
                }

                

            }

            Trace.WriteLine("[Sub][TranslatePath]no match:" + GetRecipientEmail() + "," + UserId + "," + path+","+teamFolders.Count);

            return null;





        }
        


    }
}
