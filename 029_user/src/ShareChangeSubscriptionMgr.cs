/*
 * Tracks three notification flags (download, upload and notify external) for each recipient of a
 * peer share. They are stored as one cluster user setting under the share's Guid, keyed by the
 * recipient's email, in a group named by the share Guid's string. The value is three
 * newline-separated booleans in that order, for example "True\nfalse\nfalse".
 * GetUserShareChangeSubscriptions reads those values into ShareSubscriptionItem rows, and each
 * setter rewrites one position while keeping the other two. Every setter then calls
 * RecordShareChange, which appends change-log entries for the owner's domain and, when the email
 * belongs to a known user, for that user.
 */
using System;
using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// One row per share recipient; each flag is false unless a stored setting sets it.
    /// </summary>
    public class ShareSubscriptionItem
    {
        private string _ShareName = "";
        private string _DirLocation = "";
        private string _Recipient = "";
        private bool _Download = false;
        private bool _Upload = false;
        private bool _NotifyExternal = false;
        private Guid _ShareUid;

        public String ShareName
        {
            set { _ShareName = value; }
            get { return _ShareName; }
        }
        public String DirLocation
        {
            set { _DirLocation = value; }
            get { return _DirLocation; }
        }
        public String Recipient
        {
            set { _Recipient = value; }
            get { return _Recipient; }
        }
        public bool Download
        {
            set { _Download = value; }
            get { return _Download; }
        }
        public bool Upload
        {
            set { _Upload = value; }
            get { return _Upload; }
        }
        public bool NotifyExternal
        {
            set { _NotifyExternal = value; }
            get { return _NotifyExternal; }
        }
        public Guid ShareUid
        {
            set { _ShareUid = value; }
            get { return _ShareUid; }
        }
        /// <summary>
        /// Returns "Checked" when Download is set and an empty string otherwise; UploadCheck and
        /// NotifyCheck do the same for their flags.
        /// </summary>
        public String DownloadCheck
        {
            get
            {
                if (Download)
                    return "Checked";
                return "";
            }
        }
        public String UploadCheck
        {
            get
            {
                if (Upload)
                    return "Checked";
                return "";
            }
        }
        public String NotifyCheck
        {
            get
            {
                if (NotifyExternal)
                    return "Checked";
                return "";
            }
        }
    }
    public class ShareChangeSubscriptionMgr
    {
        public static readonly Guid NotificationDomain = new Guid("{7DAE5062-990E-4069-A2EB-C5D22F0FAC28}");
        /// <summary>
        /// Returns an empty list, not null, when no shares are found for the user, and a share
        /// whose ACL list is null or empty adds no rows. The Guid constructor throws when UserId is
        /// not a GUID string.
        /// </summary>
        public static List<ShareSubscriptionItem> GetUserShareChangeSubscriptions(string UserId)
        {
            Guid userGuid = new Guid(UserId);
            List<ShareSubscriptionItem> RtList = new List<ShareSubscriptionItem>();
            List<PeerShare> shares = GladPeerShare.EnumSharedObjects(userGuid);
            if (shares == null || shares.Count == 0)
                return RtList;

            foreach (var share in shares)
            {
                List<PeerShareACL> acls = GladPeerShare.GetSharedObjectAcls(share.ShareUid);
                if (acls == null || acls.Count == 0)
                    continue;
                foreach (PeerShareACL acl in acls)
                {
                    // An ACL whose display expiry reads "Expired" gets no row.
                    if (acl.DisplayExpireTime == "Expired")
                        continue;
                    ShareSubscriptionItem item = new ShareSubscriptionItem();
                    item.ShareUid = share.ShareUid;
                    item.ShareName = share.ShareName;
                    item.Recipient = acl.UserEmail; // this is displayemail
                    item.DirLocation = share.PathLocation;  // this is the path
                    string param = ClusterSettings.GetSingleUserSetting(acl.ShareUid, acl.UserEmail, acl.ShareUid.ToString());
                    if (!String.IsNullOrEmpty(param))
                    {
                        try
                        {
                            // Only a value with exactly three lines is read. Convert.ToBoolean
                            // accepts "True" or "false" in any case, and a bad token throws. The
                            // exception is swallowed, so flags parsed before it stay set:
                            // "True\nx\nTrue" gives Download true, with Upload and NotifyExternal
                            // false.
                            string[] tokens = param.Split('\n');
                            if (tokens.Length == 3)
                            {
                                item.Download = Convert.ToBoolean(tokens[0]);
                                item.Upload = Convert.ToBoolean(tokens[1]);
                                item.NotifyExternal = Convert.ToBoolean(tokens[2]);
                            }
                        }
                        catch
                        {
                            
                        }
                    }
                    RtList.Add(item);
                }
            }
            return (RtList);
        }
        public static void SetDownloadNotification(Guid ShareUid, string UserEmail, bool SendNotification)
        {
            // When nothing is stored, or the stored value is not three lines, the result is the
            // new download flag with the other two false. With "False\nTrue\nTrue" stored and
            // SendNotification true, the result is "True\nTrue\nTrue".
            string NewSetting = SendNotification.ToString() + "\nfalse\nfalse";
            string param = ClusterSettings.GetSingleUserSetting(ShareUid, UserEmail, ShareUid.ToString());
            if (!String.IsNullOrEmpty(param))
            {
                try
                {
                    string[] tokens = param.Split('\n');
                    if (tokens.Length == 3)
                    {
                        NewSetting = SendNotification.ToString() + "\n" + tokens[1] + "\n" + tokens[2];
                    }
                }
                catch
                {

                }
            }
            ClusterSettings.AddOrUpdateUserSetting(ShareUid, UserEmail, NewSetting, ShareUid.ToString());

            RecordShareChange("changeacl", ShareUid, UserEmail);
        }
        /// <summary>
        /// Returns without logging when the share or its owner can't be found. The first entry goes
        /// to NotificationDomain with the email, share id, action and the owner's domain id. The
        /// second is written under the recipient's own domain as an "updatefolder" of "Files shared
        /// with me", carrying the owner's email.
        /// </summary>
        public static void RecordShareChange(string Action, Guid ShareUid, string UserEmai)
        {
            PeerShare peerShare = GladPeerShare.GetPeerShareById(ShareUid);
            if (peerShare == null)
                return;
            SingleUser owner = FenlaLix.GetUserObject(peerShare.OwnerUid);
            if (owner == null)
                return;
            GladDBFileChangeLog.AddChangeLogEntry(NotificationDomain.ToString(), 
                UserEmai, 
                ShareUid.ToString(), 
                Action,
                owner.DomainId.ToString(), 
                ShareUid.ToString(),
                ShareUid.ToString(),
                "",
                "",
                "sharchanges");

            SingleUser Sharee = FenlaLix.GetUserObjectByEmail(UserEmai);
            if (Sharee != null)
            {
                GladDBFileChangeLog.AddChangeLogEntry(Sharee.DomainId.ToString(),
                  owner.Email,
                  Sharee.UserGuid.ToString(),
                  "updatefolder",
                  "Files shared with me",
                  Sharee.UserGuid.ToString(),
                  "Files shared with me",
                  "",
                  "",
                  "sharchanges");
            }
        }
        public static void SetUploadNotification(Guid ShareUid, string UserEmail, bool SendNotification)
        {
            // Same read-modify-write as the download setter, applied to the middle line; with no
            // usable stored value, true gives "false\nTrue\nfalse".
            string NewSetting = "false\n" + SendNotification.ToString() + "\nfalse";
            string param = ClusterSettings.GetSingleUserSetting(ShareUid, UserEmail, ShareUid.ToString());
            if (!String.IsNullOrEmpty(param))
            {
                try
                {
                    string[] tokens = param.Split('\n');
                    if (tokens.Length == 3)
                    {
                        NewSetting = tokens[0] + "\n" + SendNotification.ToString() + "\n" + tokens[2];
                    }
                }
                catch
                {

                }
            }
            ClusterSettings.AddOrUpdateUserSetting(ShareUid, UserEmail, NewSetting, ShareUid.ToString());
            RecordShareChange("changeacl", ShareUid, UserEmail);
        }
        public static void SetNotifyExternalNotification(Guid ShareUid, string UserEmail, bool SendNotification)
        {
            // Rewrites only the third line; with no usable stored value, true gives
            // "false\nfalse\nTrue".
            string NewSetting = "false\nfalse\n" + SendNotification.ToString();
            string param = ClusterSettings.GetSingleUserSetting(ShareUid, UserEmail, ShareUid.ToString());
            if (!String.IsNullOrEmpty(param))
            {
                try
                {
                    string[] tokens = param.Split('\n');
                    if (tokens.Length == 3)
                    {
                        NewSetting = tokens[0] + "\n" + tokens[1] + "\n" + SendNotification.ToString();
                    }
                }
                catch
                {

                }
            }
            ClusterSettings.AddOrUpdateUserSetting(ShareUid, UserEmail, NewSetting, ShareUid.ToString());
            RecordShareChange("changeacl", ShareUid, UserEmail);
        }
        // this allows batch processing
        public static void SetNotifyExternalNotification(Guid ShareUid, string UserEmail, string SettingString)
        {
            // The string is stored unchanged, so it replaces all three flags at once.
            // GetUserShareChangeSubscriptions reads it only in the three-line boolean form;
            // otherwise that row shows every flag false.
            ClusterSettings.AddOrUpdateUserSetting(ShareUid, UserEmail, SettingString, ShareUid.ToString());
            RecordShareChange("changeacl", ShareUid, UserEmail);
        }
    }
}
