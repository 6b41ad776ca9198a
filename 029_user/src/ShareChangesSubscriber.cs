/*
 * Keeps share-based subscriptions for owners and recipients and routes share change entries to
 * them. Control entries, recognised by the share notification domain id, delete or rebuild a
 * share's subscriptions, with Path carrying the cloud domain id and UserId the share uid.
 * StartForChangeHandling subscribes every unexpired ACL whose stored three-line filter enables a
 * notice. AddSubcription registers, on the owner's domain, a ShareUserSubscribed wrapping the
 * external recipient, the owner, or both. Regular entries go through the domain table, and
 * SendChangeNotifications flushes only the external recipients held here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace user
{
    public class ShareChangesSubscriber : SubscriptionTable
    {
        /// <summary>
        /// External recipients keyed by lowercased email, so one entry serves every share sent to
        /// that address.
        /// </summary>
        protected Dictionary<string, ExternalUserSubscribed> mExternalUserList = new Dictionary<string, ExternalUserSubscribed>();

        //acl id + subscriber kind
        protected Dictionary<string, ShareUserSubscribed> mShareUserList = new Dictionary<string, ShareUserSubscribed>();

        /// <summary>
        /// Uses GetOrCreate, so a delete on an unknown domain creates an empty domain entry.
        /// Removal goes to the domain table first; then the matching wrappers leave mShareUserList,
        /// so a later add builds fresh ones.
        /// </summary>
        private void DeleteSubscription(string DomainId, string ShareUid, string Email)
        {
            DomainSubscription ds = GetOrCreateDomainSubscription(new Guid(DomainId));
            if (ds == null)
                return;

            ds.RemoveShareSubscription(ShareUid, Email);
 
            //now get rid of the ShareUserSubscribed...
            foreach (ShareUserSubscribed sub in mShareUserList.Values.ToList())
            {
                // A malformed ShareUid throws from new Guid; on the control path the caller's try
                // catches it.
                if (false == sub.mShare.ShareUid.Equals(new Guid(ShareUid)))
                    continue;
                if (string.IsNullOrEmpty(Email) || string.Compare(sub.mShareAcl.UserEmail, Email, true) == 0)
                {
                    try
                    {
                        // The loop walks a copy of the values, so removing entries here does not
                        // disturb the enumeration.
                        mShareUserList.Remove(sub.mKey);
                    }
                    catch { }
                    // Every match is removed per call, so with a null Email both "_u" and "_n"
                    // entries of the share go.
                    continue;
                }
            }
        }

        //Add all the subscriptions...
        private void AddSubscription(string DomainId, string ShareUid, string Email)
        {
            // Subscribes the first unexpired matching ACL of a share whose stored filter enables
            // some notice; a null Email takes every such ACL.
            PeerShare peerShare = GladPeerShare.GetPeerShareById(new Guid(ShareUid));
            if (peerShare == null)
                return; //share does not exist

            try
            {
                List<PeerShareACL> aclList = PeerShareTable.GetPeerShareAcls(peerShare.ShareUid);
                if (aclList == null || aclList.Count == 0)
                    return;

                //the first should be it since it is in order...
                foreach (PeerShareACL acl in aclList)
                {
                    if (acl.DisplayExpireTime == "Expired")
                        continue; //we skip the expired
                    //not specify
                    if (string.IsNullOrEmpty(Email) == false && string.Compare(acl.UserEmail, Email, true) != 0)
                        continue;

                    // The filter is a per-user setting named by the share uid under the ACL email.
                    // It must split on newlines into exactly three boolean strings; for example
                    // "True\nFalse\nTrue" turns download and notify-upload on and upload off.
                    string strKeyForFilterSettings = ClusterSettings.GetSingleUserSetting(acl.ShareUid, acl.UserEmail, acl.ShareUid.ToString());
                    if (string.IsNullOrEmpty(strKeyForFilterSettings))
                        continue;

                    string[] Parts = strKeyForFilterSettings.Split(new char[] { '\n' });
                    if (Parts.Length != 3)
                        continue;

                    // A value that is not a boolean string makes Convert.ToBoolean throw, which
                    // ends the whole ACL loop through the outer catch.
                    acl.DownloadNotification = Convert.ToBoolean(Parts[0]);
                    acl.UploadNotification = Convert.ToBoolean(Parts[1]);
                    acl.NotifyUpload = Convert.ToBoolean(Parts[2]);

                    if (acl.DownloadNotification || acl.UploadNotification || acl.NotifyUpload)
                        AddSubcription(peerShare, acl);
                    // With an Email, stops at the first ACL that passed the filter checks, even if
                    // all three flags were false and nothing was added.
                    if (string.IsNullOrEmpty(Email) == false)
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        private void DeleteShareSubscription(string DomainId, string ShareUid)
        {
            DeleteSubscription(DomainId, ShareUid, null);
        }

        private void HandleSubscriptionChange(ChangeEntry ce)
        {
            try
            {
                if (string.Compare(ce.Action, "deleteshare") == 0)//share
                {
                    //ce.Path: cloud domain id
                    //ce.UserId: share uid
                    DeleteShareSubscription(ce.Path, ce.UserId);
                    return;
                }

                // A null email matches every entry of the share, so changeacl rebuilds the
                // subscriptions of all its ACLs.
                if (string.Compare(ce.Action, "changeacl") == 0)//share
                {
                    //ce.Path: cloud domain id
                    //ce.UserId: share uid
                    DeleteSubscription(ce.Path, ce.UserId, null);
                    AddSubscription(ce.Path, ce.UserId, null);
                    return;
                }

                //ce.Path: cloud domain id
                //ce.UserId: share uid
                //ce.Oper: recipient Email address
                DeleteSubscription(ce.Path, ce.UserId, ce.Oper);

                // Any action other than deleteshare, changeacl or delete re-adds after the delete,
                // so a repeated add refreshes the entries instead of stacking them.
                if (string.Compare(ce.Action, "delete") != 0)
                {
                    AddSubscription(ce.Path, ce.UserId, ce.Oper);

                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Startup pass: subscribes every unexpired ACL of every share whose stored filter enables
        /// a notice; unlike AddSubscription with an Email it does not stop at the first ACL.
        /// </summary>
        public override void StartForChangeHandling()
        {
            List<PeerShare> shareList = PeerShareTable.EnumAllPeerShare();
            if (shareList == null || shareList.Count == 0)
                return;

            foreach (PeerShare share in shareList)
            {
                try
                {
                    List<PeerShareACL> aclList = PeerShareTable.GetPeerShareAcls(share.ShareUid);
                    if (aclList == null || aclList.Count == 0)
                        continue;

                    foreach (PeerShareACL acl in aclList)
                    {
                        if (acl.DisplayExpireTime == "Expired")
                            continue; //we skip the expired

                        string strKeyForFilterSettings = ClusterSettings.GetSingleUserSetting(acl.ShareUid, acl.UserEmail, acl.ShareUid.ToString());
                        if (string.IsNullOrEmpty(strKeyForFilterSettings))
                            continue;

                        string[] Parts = strKeyForFilterSettings.Split(new char[] { '\n' });
                        if (Parts.Length != 3)
                            continue;

                        acl.DownloadNotification = Convert.ToBoolean(Parts[0]);
                        acl.UploadNotification = Convert.ToBoolean(Parts[1]);
                        acl.NotifyUpload = Convert.ToBoolean(Parts[2]);

                        if (acl.DownloadNotification || acl.UploadNotification || acl.NotifyUpload)
                            AddSubcription(share, acl);
                    }
                }
                catch (Exception)
                {
                    // A failure on one share, such as a bad filter value, skips its remaining
                    // ACLs, but the next share still loads.
                    continue;
                }
            }
        }

        public override void ProcessChange(ChangeEntry ce)
        {
            Trace.WriteLine("[Sub][sh-ProcessChange]:" + ce.Oper + "," + ce.Action + "," + ce.Path);

            //ok handle the share change subscription
            if (string.Compare(ce.DomainId, ShareChangeSubscriptionMgr.NotificationDomain.ToString(), true) == 0)
            {
                HandleSubscriptionChange(ce);
                return;
            }

            // Removes every occurrence of that fixed segment and its trailing slash before
            // matching. The entry is changed in place, so code reading ce after this call sees the
            // shortened path.
            ce.Path = ce.Path.Replace("69FCD26E-63FF-4E11-814A-518774F26F12/", "");

            // Table keys are lowercase, so an upper-case DomainId still matches; an unknown domain
            // is logged and ignored.
            string domainIdLc = ce.DomainId.ToLower();
            //do not have this domain
            if (mSubscriptions.ContainsKey(domainIdLc) == false)
            {
                Trace.WriteLine("[Sub][sh-ProcessChange]no domain entry:" + ce.Oper + "," + ce.Action + "," + ce.Path);
                return;
            }

            try
            {
                DomainSubscription ds = mSubscriptions[domainIdLc];
                if (ds == null)
                    return;

                ds.OnChange(ce);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces the base flush: only the external recipients held here are sent, not the static
        /// user table.
        /// </summary>
        public override void SendChangeNotifications()
        {
            foreach (ExternalUserSubscribed usb in mExternalUserList.Values)
            {
                usb.SendChanges();
            }
        }

        //internal process
        public ExternalUserSubscribed GetOrCreateExternalUserSubscribed(string Email)
        {
            // Email must not be null; mixed-case spellings of one address share an entry, and
            // mUser keeps the first spelling seen.
            string Key = Email.ToLower();
            ExternalUserSubscribed usb = null;

            if (mExternalUserList.ContainsKey(Key))
                usb = mExternalUserList[Key];
            else
            {
                usb = new ExternalUserSubscribed();
                usb.mUser = Email;
                mExternalUserList[Key] = usb;
            }

            return usb;
        }

        public ExternalUserSubscribed GetExternalSubscribed(string Email)
        {
            string Key = Email.ToLower();
            if (mExternalUserList.ContainsKey(Key) == false)
                return null;

            return mExternalUserList[Key];
        }

        //this is managed by userman
        public ShareUserSubscribed GetOrCreateShareUserSubscribed(PeerShare ps, PeerShareACL acl, FileChangeSubscriberUserInterface origusb)
        {
            // Example: ACL id ABC with an owner-side UserSubscribed gives key "abc_u", and with an
            // external recipient "abc_n". Any subscriber whose exact type is not UserSubscribed
            // takes "_n".
            string Key = acl.PkId.ToString().ToLower();

            //no user id....it is email...

            if (origusb.GetType() == typeof(UserSubscribed))
                Key = Key + "_u";
            else
                Key = Key + "_n";

            ShareUserSubscribed usb = null;

            // An existing wrapper is returned unchanged, so a later call with other share or ACL
            // objects for the same key keeps the first ones.
            if (mShareUserList.ContainsKey(Key))
                usb = mShareUserList[Key];
            else
            {
                usb = new ShareUserSubscribed();
                usb.mShareAcl = acl;
                usb.mShare = ps;
                usb.mUserSubscribed = origusb;
                usb.mKey = Key;
                mShareUserList[Key] = usb;
            }

            return usb;
        }

        //this is managed by userman
        public ShareUserSubscribed GetShareSubscribed(string ShareAclId)
        {
            string Key = ShareAclId.ToLower();
            if (mShareUserList.ContainsKey(Key) == false)
                return null;

            return mShareUserList[Key];
        }

        /// <summary>
        /// Subscribes on the owner's domain using the share's stored path. For a non-admin owner
        /// whose first path segment names one of their team folders, the path is rewritten into
        /// that folder's directory. In that case the domain admin id is passed instead of the owner
        /// id.
        /// </summary>
        private void AddSubcription(PeerShare ps, PeerShareACL psa)
        {
            string Path = ps.PathLocation;
            Trace.WriteLine("[Sub][share][AddSubcription]" + Path + "," + psa.UserEmail + "," + ps.OwnerUid);

            //try to see if this dude download or uploaded from a team folder....
            string userId = ps.OwnerUid.ToString();//never use owner email, use its id

            UserSubscribed usb = SubscriptionTable.GetOrCreateUserSubscribed(userId);
            if (usb == null)
                return;

            DomainSubscription domainSub = GetOrCreateDomainSubscription(usb.mUser.DomainId);
            if (domainSub == null)
                return;


            if (usb.mUser.IsAdmin == false)
            {
                Trace.WriteLine("[Sub][share][AddSubcription]non admin:" + Path + "," + psa.UserEmail);
                List<ShareForSys> TeamFolders = usb.GetTeamFolders();
                if (TeamFolders != null && TeamFolders.Count != 0)
                {
                    Trace.WriteLine("[Sub][share][AddSubcription]tf:" + Path + "," + psa.UserEmail + "," + TeamFolders.Count);
                    //translate to team path....
                    bool AppendTeamFolder = usb.AppendTeamFolder;
                    // PathParts[0] is compared with the displayed share name, which carries a "
                    // (Team Folder)" suffix when AppendTeamFolder is set.
                    string[] PathParts = Path.Split(new char[] { '/' });
                    foreach (ShareForSys sfs in TeamFolders)
                    {
                        string ShareName = sfs.ShareName;
                        if (AppendTeamFolder)
                            ShareName += " (Team Folder)";

                        Trace.WriteLine("[Sub][share][AddSubcription]tf:" + Path + "," + psa.UserEmail + "," + PathParts[0] + "," + ShareName);

                        if (string.Compare(PathParts[0], ShareName) != 0)//found it
                            continue;

                        // Only the leading segment is rewritten, e.g. "A/A/x" with Dir "/d"
                        // becomes "d/A/x".
                        Path = sfs.Dir + Path.Substring(ShareName.Length);
                        if (Path.StartsWith("/"))
                            Path = Path.Substring(1);

                        Trace.WriteLine("[Sub][share][AddSubcription]tf-final:" + Path + "," + psa.UserEmail + "," + PathParts[0] + "," + ShareName);

                        //adjust for team folder....
                        userId = domainSub.mDomainAdminId;

                        break;
                    }
                }
            }

            // The recipient-side and owner-side wrappers go on the same final path with the same
            // user id.
            if (psa.NotifyUpload)
            {
                Trace.WriteLine("[Sub][share][AddSubcription]final path, notify recipent:" + Path + "," + psa.UserEmail);
                ExternalUserSubscribed eusb = GetOrCreateExternalUserSubscribed(psa.UserEmail);
                // mDomainId is overwritten on every call, so a recipient of shares from several
                // domains keeps the last one.
                eusb.mDomainId = new Guid(domainSub.mDomainId);
                ShareUserSubscribed shusb = GetOrCreateShareUserSubscribed(ps, psa, eusb);
                domainSub.AddSubscription(Path, shusb, userId);
            }

            if (psa.UploadNotification || psa.DownloadNotification)
            {
                Trace.WriteLine("[Sub][share][AddSubcription]final path, notify ownser:" + Path + "," + psa.UserEmail + "," + usb.GetRecipientEmail());
                ShareUserSubscribed shusb = GetOrCreateShareUserSubscribed(ps, psa, usb);
                domainSub.AddSubscription(Path, shusb, userId);
            }
        }
    }
}
