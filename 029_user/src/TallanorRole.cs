/*
 * Holds one role's access settings: a name and id, a list of per-item rights with View, Add, Edit
 * and Delete flags, boolean policy flags, bandwidth and hour strings, member user ids and
 * semicolon-separated share email lists. A role starts from the default rights and is then filled
 * either from a newline-and-tab text form by FromString, which ToString writes back, or from
 * cluster settings by LoadRolePolicy and LoadRoleUsers. MergeRole folds another role into this
 * one: it joins names and ids, merges rights by Id, ORs the policy flags and joins the share
 * lists. CanShareWithEmail then applies the sharing flags and lists, querying the directory for
 * the target's groups only when a flag or list needs them. The constructors and FromString put the
 * same right objects into Rights and into the _rightdict index, so the Set*Right methods change
 * entries of Rights in place.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace user
{
    /// <summary>
    /// Only members marked DataMember are serialized; _rightdict and InRole are not, and the
    /// private fields are reached only through their properties.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TallanorRole
    {
        private string _roleName;

        private string _roleId;

        private List<TallanorRoleRight> _rights;

        /// <summary>
        /// Comma-separated ids of the roles combined by MergeRole; stays empty until the first
        /// merge.
        /// </summary>
        private string _mid = "";

        /// <summary>
        /// Index of rights by Id, holding the same instances that the constructors and FromString
        /// place in Rights; FromString and the Set*Right methods look rights up only here.
        /// </summary>
        private Dictionary<string, TallanorRoleRight> _rightdict = new Dictionary<string, TallanorRoleRight>();

        /// <summary>
        /// Starts true, unlike the other flags except AddShortCutToDesktop; MergeRolePolicy only
        /// ever sets flags to true, so once true it stays true through merges.
        /// </summary>
        private bool m_AllowGuestUser = true;

        private bool m_DisableHomeDirShare = false;

        private bool m_DisableFolderShare = false;

        private bool m_DisablePublicLink = false;

        private bool m_NoUserHomeDirectory = false;

        private bool m_UserNoCache = false;

        private bool m_UserNoOfflineFolder = false;

        private bool m_NoAutoLogon = false;

        private bool m_DisableFolderDownload = false;

        private bool m_DisablePrivateFileDownload = false;

        private bool m_DisableSearch = false;

        private bool m_ApproveNewDevice = false;

        private bool m_ForceTwoFactor = false;

        private bool m_AlwaysTwoEmail = false;

        private bool m_OnlyShareWithADUser = false;

        private bool m_DisableSettings = false;

        private bool m_DisableClientDownload = false;

        private bool m_DisableWebClient = false;

        private bool m_DisableMobileClient = false;

        private bool m_DisableRemoteAccess = false;

        private bool m_NoShowUpdater = false;

        private bool m_RequirePasswordForShares = false;

        private bool m_DisableOneTimePasswordForShares = false;

        private bool m_SyncDownThrottled = false;

        /// <summary>
        /// Bandwidth and hour settings are kept as strings and are not parsed or range-checked in
        /// this class; LoadRolePolicy copies them verbatim and MergeRole leaves them unchanged.
        /// </summary>
        private string m_DayTimeUploadBandwidth = "0";

        private string m_DayTimeDownloadBandwidth = "0";

        private string m_DayTimeStartHour = "7";

        private string m_DayTimeEndHour = "20";

        /// <summary>
        /// Parsed member ids; LoadRoleUsers replaces this list with a new one, while the copy
        /// constructor shares the source role's list.
        /// </summary>
        private List<Guid> m_Users = new List<Guid>();

        /// <summary>
        /// Raw lines of the stored role_users setting, including lines that did not parse as GUIDs;
        /// null when the setting is empty.
        /// </summary>
        private string[] m_RoleUserIDs = null;

        /// <summary>
        /// Semicolon-separated entries, each either a wildcard pattern with * and ? for the email
        /// or an exact group email or UPN; an empty list means no restriction for the white list
        /// and no block for the black list.
        /// </summary>
        private string m_ShareEmailWhiteList = "";

        private string m_ShareEmailBlackList = "";

        private bool m_DisableSharing = false;

        private bool m_AddShortCutToDesktop = true;

        private bool m_LoginTimeLimit = false;

        /// <summary>
        /// Login hours default to 8 and 20; MergeRolePolicy takes them from a merged role only when
        /// that role has LoginTimeLimit set.
        /// </summary>
        private string m_LoginStartHour = "8";

        private string m_LoginEndHour = "20";

        /// <summary>
        /// Not a data member, so it is not serialized; only the InRole setter and the copy
        /// constructor change it.
        /// </summary>
        private string _inrole = "";

        public string InRole
        {
            get
            {
                return _inrole;
            }
            set
            {
                _inrole = value;
            }
        }

        /// <summary>
        /// Rights stays null until it is set or FromString runs, and until then every Set*Right
        /// call returns false because _rightdict is empty.
        /// </summary>
        public TallanorRole()
        {
        }

        public TallanorRole(string RName, string rid)
        {
            this._roleName = RName;
            this._roleId = rid;

            // Each default right is indexed by Id; with duplicate Ids the later right wins in
            // _rightdict while both stay in Rights.
            Rights = GladRoleMgr.GetDefaultRoleRights();

            foreach(TallanorRoleRight Right in Rights)
            {
                _rightdict[Right.Id] = Right;
            }
        }

        public TallanorRole(NamedValue nv)
        {
            // nv.Name becomes the id and nv.Value is parsed as the text form that ToString writes.
            _roleId = nv.Name;
            FromString(nv.Value);
        }

        public TallanorRole(TallanorRole r)
        {
            //Clone role
            RoleName = r.RoleName;
            // MergedRoleId and RoleUserIDs are not among the copied members, so the clone starts
            // with an empty MergedRoleId and null RoleUserIDs.
            RoleId = r.RoleId;
            AllowGuestUser = r.AllowGuestUser;
            DisableHomeDirShare = r.DisableHomeDirShare;
            DisableFolderShare = r.DisableFolderShare;
            DisablePublicLink = r.DisablePublicLink;
            NoUserHomeDirectory = r.NoUserHomeDirectory;
            UserNoCache = r.UserNoCache;
            UserNoOfflineFolder = r.UserNoOfflineFolder;
            NoAutoLogon = r.NoAutoLogon;
            DisableFolderDownload = r.DisableFolderDownload;
            DisablePrivateFileDownload = r.DisablePrivateFileDownload;
            DisableSearch = r.DisableSearch;
            ApproveNewDevice = r.ApproveNewDevice;
            ForceTwoFactor = r.ForceTwoFactor;
            AlwaysTwoEmail = r.AlwaysTwoEmail;
            OnlyShareWithADUser = r.OnlyShareWithADUser;
            DisableSettings = r.DisableSettings;
            DisableClientDownload = r.DisableClientDownload;
            DisableWebClient = r.DisableWebClient;
            DisableMobileClient = r.DisableMobileClient;
            DisableRemoteAccess = r.DisableRemoteAccess;
            NoShowUpdater = r.NoShowUpdater;
            DisableOneTimePasswordForShares = r.DisableOneTimePasswordForShares;
            RequirePasswordForShares = r.RequirePasswordForShares;
            SyncDownThrottled = r.SyncDownThrottled;
            DayTimeUploadBandwidth = r.DayTimeUploadBandwidth;
            DayTimeDownloadBandwidth = r.DayTimeDownloadBandwidth;
            DayTimeStartHour = r.DayTimeStartHour;
            DayTimeEndHour = r.DayTimeEndHour;
            // The same list instance is assigned, so a member added to one role's Users also shows
            // in the other's until LoadRoleUsers gives one of them a new list.
            Users = r.Users;
            ShareEmailWhiteList = r.ShareEmailWhiteList;
            ShareEmailBlackList = r.ShareEmailBlackList;
            DisableSharing = r.DisableSharing;
            AddShortCutToDesktop = r.AddShortCutToDesktop;
            LoginTimeLimit = r.LoginTimeLimit;
            LoginStartHour = r.LoginStartHour;
            LoginEndHour = r.LoginEndHour;
            InRole = r.InRole;

            // Each right goes through the TallanorRoleRight copy constructor and is indexed, so
            // Set*Right on the clone changes the clone's right objects, not the source's; r.Rights
            // must not be null or the loop throws.
            Rights = new List<TallanorRoleRight>();

            foreach(TallanorRoleRight xr in r.Rights)
            {
                TallanorRoleRight nr = new TallanorRoleRight(xr);
                Rights.Add(nr);
                _rightdict[nr.Id] = nr;
            }

        }

        [DataMember(Order = 1)]
        public string RoleName
        {
            get
            {
                return _roleName;
            }
            set
            {
                _roleName = value;
            }
        }

        /// <summary>
        /// MergeRole overwrites this with Common.MixedRoleGuid; LoadRolePolicy and LoadRoleUsers
        /// parse it as a GUID.
        /// </summary>
        [DataMember(Order = 1)]
        public string RoleId
        {
            get
            {
                return _roleId;
            }
            set
            {
                _roleId = value;
            }
        }

        /// <summary>
        /// Has no Order, so DataContract serializers write it ahead of the Order = 1 members; after
        /// MergeRole it holds the comma-separated source role ids.
        /// </summary>
        [DataMember]
        public string MergedRoleId
        {
            get
            {
                return _mid;
            }
            set
            {
                _mid = value;
            }
        }

        /// <summary>
        /// Replacing the list does not rebuild _rightdict, so Set*Right keeps acting on the rights
        /// indexed earlier.
        /// </summary>
        [DataMember(Order = 1)]
        public List<TallanorRoleRight> Rights
        {
            get
            {
                return _rights;
            }
            set
            {
                _rights = value;
            }
        }

        [DataMember(Order = 1)]
        public bool AllowGuestUser
        {
            get
            {
                return m_AllowGuestUser;
            }
            set
            {
                m_AllowGuestUser = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableHomeDirShare
        {
            get
            {
                return m_DisableHomeDirShare;
            }
            set
            {
                m_DisableHomeDirShare = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableFolderShare
        {
            get
            {
                return m_DisableFolderShare;
            }
            set
            {
                m_DisableFolderShare = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisablePublicLink
        {
            get
            {
                return m_DisablePublicLink;
            }
            set
            {
                m_DisablePublicLink = value;
            }
        }

        [DataMember(Order = 1)]
        public bool NoUserHomeDirectory
        {
            get
            {
                return m_NoUserHomeDirectory;
            }
            set
            {
                m_NoUserHomeDirectory = value;
            }
        }

        [DataMember(Order = 1)]
        public bool UserNoCache
        {
            get
            {
                return m_UserNoCache;
            }
            set
            {
                m_UserNoCache = value;
            }
        }

        [DataMember(Order = 1)]
        public bool UserNoOfflineFolder
        {
            get
            {
                return m_UserNoOfflineFolder;
            }
            set
            {
                m_UserNoOfflineFolder = value;
            }
        }

        [DataMember(Order = 1)]
        public bool NoAutoLogon
        {
            get
            {
                return m_NoAutoLogon;
            }
            set
            {
                m_NoAutoLogon = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableFolderDownload
        {
            get
            {
                return m_DisableFolderDownload;
            }
            set
            {
                m_DisableFolderDownload = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisablePrivateFileDownload
        {
            get
            {
                return m_DisablePrivateFileDownload;
            }
            set
            {
                m_DisablePrivateFileDownload = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableSearch
        {
            get
            {
                return m_DisableSearch;
            }
            set
            {
                m_DisableSearch = value;
            }
        }

        [DataMember(Order = 1)]
        public bool ApproveNewDevice
        {
            get
            {
                return m_ApproveNewDevice;
            }
            set
            {
                m_ApproveNewDevice = value;
            }
        }

        [DataMember(Order = 1)]
        public bool ForceTwoFactor
        {
            get
            {
                return m_ForceTwoFactor;
            }
            set
            {
                m_ForceTwoFactor = value;
            }
        }

        [DataMember(Order = 1)]
        public bool AlwaysTwoEmail
        {
            get
            {
                return m_AlwaysTwoEmail;
            }
            set
            {
                m_AlwaysTwoEmail = value;
            }
        }

        [DataMember(Order = 1)]
        public bool OnlyShareWithADUser
        {
            get
            {
                return m_OnlyShareWithADUser;
            }
            set
            {
                m_OnlyShareWithADUser = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableSettings
        {
            get
            {
                return m_DisableSettings;
            }
            set
            {
                m_DisableSettings = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableClientDownload
        {
            get
            {
                return m_DisableClientDownload;
            }
            set
            {
                m_DisableClientDownload = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableWebClient
        {
            get
            {
                return m_DisableWebClient;
            }
            set
            {
                m_DisableWebClient = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableMobileClient
        {
            get
            {
                return m_DisableMobileClient;
            }
            set
            {
                m_DisableMobileClient = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableRemoteAccess
        {
            get
            {
                return m_DisableRemoteAccess;
            }
            set
            {
                m_DisableRemoteAccess = value;
            }
        }

        [DataMember(Order = 1)]
        public bool NoShowUpdater
        {
            get
            {
                return m_NoShowUpdater;
            }
            set
            {
                m_NoShowUpdater = value;
            }
        }

        [DataMember(Order = 1)]
        public bool RequirePasswordForShares
        {
            get
            {
                return m_RequirePasswordForShares;
            }
            set
            {
                m_RequirePasswordForShares = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableOneTimePasswordForShares
        {
            get
            {
                return m_DisableOneTimePasswordForShares;
            }
            set
            {
                m_DisableOneTimePasswordForShares = value;
            }
        }

        [DataMember(Order = 1)]
        public bool SyncDownThrottled
        {
            get
            {
                return m_SyncDownThrottled;
            }
            set
            {
                m_SyncDownThrottled = value;
            }
        }

        [DataMember(Order = 1)]
        public string DayTimeUploadBandwidth
        {
            get
            {
                return m_DayTimeUploadBandwidth;
            }
            set
            {
                m_DayTimeUploadBandwidth = value;
            }
        }

        [DataMember(Order = 1)]
        public string DayTimeDownloadBandwidth
        {
            get
            {
                return m_DayTimeDownloadBandwidth;
            }
            set
            {
                m_DayTimeDownloadBandwidth = value;
            }
        }

        [DataMember(Order = 1)]
        public string DayTimeStartHour
        {
            get
            {
                return m_DayTimeStartHour;
            }
            set
            {
                m_DayTimeStartHour = value;
            }
        }

        [DataMember(Order = 1)]
        public string DayTimeEndHour
        {
            get
            {
                return m_DayTimeEndHour;
            }
            set
            {
                m_DayTimeEndHour = value;
            }
        }


        [DataMember(Order = 1)]
        public List<Guid> Users
        {
            get
            {
                return m_Users;
            }
            set
            {
                m_Users = value;
            }
        }

        [DataMember(Order = 1)]
        public string[] RoleUserIDs
        {
            get
            {
                return m_RoleUserIDs;
            }
            set
            {
                m_RoleUserIDs = value;
            }
        }


        [DataMember(Order = 1)]
        public string ShareEmailWhiteList
        {
            get
            {
                return m_ShareEmailWhiteList;
            }
            set
            {
                m_ShareEmailWhiteList = value;
            }
        }

        [DataMember(Order = 1)]
        public string ShareEmailBlackList
        {
            get
            {
                return m_ShareEmailBlackList;
            }
            set
            {
                m_ShareEmailBlackList = value;
            }
        }

        [DataMember(Order = 1)]
        public bool DisableSharing
        {
            get
            {
                return m_DisableSharing;
            }
            set
            {
                m_DisableSharing = value;
            }
        }

        [DataMember(Order = 1)]
        public bool AddShortCutToDesktop
        {
            get
            {
                return m_AddShortCutToDesktop;
            }
            set
            {
                m_AddShortCutToDesktop = value;
            }
        }

        [DataMember(Order = 1)]
        public bool LoginTimeLimit
        {
            get
            {
                return m_LoginTimeLimit;
            }
            set
            {
                m_LoginTimeLimit = value;
            }
        }

        [DataMember(Order = 1)]
        public string LoginStartHour
        {
            get
            {
                return m_LoginStartHour;
            }
            set
            {
                m_LoginStartHour = value;
            }
        }

        [DataMember(Order = 1)]
        public string LoginEndHour
        {
            get
            {
                return m_LoginEndHour;
            }
            set
            {
                m_LoginEndHour = value;
            }
        }

        /// <summary>
        /// Rights with an Id present in both roles are merged in place through
        /// TallanorRoleRight.MergeRoleRights. Rights only in Role are appended as the same
        /// instances, not as copies.
        /// </summary>
        private void MergeRoleRights(TallanorRole Role)
        {
            // Own rights are indexed by Id; the indexer overwrites duplicates so the last one
            // wins, and a null Id throws ArgumentNullException, which the catch swallows so that
            // right is left out of the index.
            Dictionary<string, TallanorRoleRight> RoleRightsDict = new Dictionary<string, TallanorRoleRight>();

            foreach (TallanorRoleRight iRight in Rights)
            {
                try
                {
                    RoleRightsDict[iRight.Id] = iRight;
                }
                catch (Exception) { }
            }

            // New rights are gathered and appended only after the loop, so Rights is not changed
            // while Role.Rights is enumerated, which would throw if both were the same list.
            List<TallanorRoleRight> toaddrigths = new List<TallanorRoleRight>();

            foreach (TallanorRoleRight iRight in Role.Rights)
            {
                try
                {
                    // A right with a null Id makes ContainsKey throw; the catch skips it, so it is
                    // neither merged nor appended.
                    if (RoleRightsDict.ContainsKey(iRight.Id))
                    {
                        TallanorRoleRight foutRight = RoleRightsDict[iRight.Id];
                        foutRight.MergeRoleRights(iRight);
                    }
                    else
                    {
                        // Rights collected here are added to Rights only, not to _rightdict, so
                        // the Set*Right methods do not find them by Id.
                        toaddrigths.Add(iRight);
                    }
                }
                catch (Exception) { }
            }

            foreach (TallanorRoleRight right in toaddrigths)
            {
                Rights.Add(right);
            }
        }

        /// <summary>
        /// Each flag is ORed: it is set when the other role has it and never cleared, so the result
        /// carries every flag either role had. Example: this DisableSearch false and Role true
        /// gives true; this true and Role false stays true. Bandwidth and day-time hours are not
        /// touched.
        /// </summary>
        private void MergeRolePolicy(TallanorRole Role)
        {
            if (Role.AllowGuestUser)
                AllowGuestUser = true;

            if (Role.DisableHomeDirShare)
                DisableHomeDirShare = true;

            if (Role.DisableFolderShare)
                DisableFolderShare = true;

            if (Role.DisablePublicLink)
                DisablePublicLink = true;

            if (Role.NoUserHomeDirectory)
                NoUserHomeDirectory = true;

            if (Role.UserNoOfflineFolder)
                UserNoOfflineFolder = true;

            if (Role.UserNoCache)
                UserNoCache = true;

            if (Role.NoAutoLogon)
                NoAutoLogon = true;

            if (Role.DisableFolderDownload)
                DisableFolderDownload = true;

            if (Role.DisablePrivateFileDownload)
                DisablePrivateFileDownload = true;

            if (Role.DisableSearch)
                DisableSearch = true;

            if (Role.ApproveNewDevice)
                ApproveNewDevice = true;

            if (Role.ForceTwoFactor)
                ForceTwoFactor = true;

            if (Role.AlwaysTwoEmail)
                AlwaysTwoEmail = true;

            if (Role.DisableSettings)
                DisableSettings = true;

            if (Role.DisableClientDownload)
                DisableClientDownload = true;

            if (Role.DisableWebClient)
                DisableWebClient = true;

            if (Role.DisableMobileClient)
                DisableMobileClient = true;

            if (Role.DisableRemoteAccess)
                DisableRemoteAccess = true;

            if (Role.NoShowUpdater)
                NoShowUpdater = true;

            if (Role.RequirePasswordForShares)
                RequirePasswordForShares = true;

            if (Role.DisableOneTimePasswordForShares)
                DisableOneTimePasswordForShares = true;

            if (Role.SyncDownThrottled)
                SyncDownThrottled = true;

            if (Role.AddShortCutToDesktop)
                AddShortCutToDesktop = true;

            if (Role.LoginTimeLimit)
            {
                // Hours are taken whole from the last merged role that has a limit, not widened or
                // intersected: with a limit of 8 to 20 here, merging a role limited to 9 to 17
                // leaves 9 to 17, and then merging a role without a limit keeps 9 to 17.
                LoginTimeLimit = true;
                LoginStartHour = Role.LoginStartHour;
                LoginEndHour = Role.LoginEndHour;
            }
        }

        private void MergeRoleSharing(TallanorRole Role)
        {
            // The two sharing flags are ORed like the policy flags in MergeRolePolicy.
            if (Role.OnlyShareWithADUser)
                OnlyShareWithADUser = true;

            if (Role.DisableSharing)
                DisableSharing = true;

            // Lists are joined with ';', adding the separator only when both sides are non-empty.
            // Example: white list a* merged with b? gives a*;b?; duplicates are kept. The joined
            // white list accepts what either source accepted, and the joined black list rejects
            // what either rejected.
            if (!string.IsNullOrEmpty(Role.ShareEmailWhiteList))
            {
                if (!string.IsNullOrEmpty(ShareEmailWhiteList))
                    ShareEmailWhiteList += ";";
                ShareEmailWhiteList += Role.ShareEmailWhiteList;
            }

            if (!string.IsNullOrEmpty(Role.ShareEmailBlackList))
            {
                if (!string.IsNullOrEmpty(ShareEmailBlackList))
                    ShareEmailBlackList += ";";
                ShareEmailBlackList += Role.ShareEmailBlackList;
            }
        }

        public void MergeRole(TallanorRole Role)
        {
            // _mid is seeded with the current id before _roleId is replaced below; in the other
            // order it would record Common.MixedRoleGuid instead of this role's own id.
            if (string.IsNullOrEmpty(_mid))
                _mid = _roleId;

            // Contains is a substring test, so an id already recorded is not added twice, and
            // Role.RoleId must not be null. Example: _mid A merged with B gives A,B; merging B
            // again leaves A,B.
            if (!_mid.Contains(Role.RoleId))
                _mid = _mid + "," + Role.RoleId;

            // After any merge the id is Common.MixedRoleGuid, so the source ids survive only in
            // MergedRoleId.
            _roleId = Common.MixedRoleGuid.ToString();

            // The name is skipped when it already follows a ', ', and _roleName must not be null.
            // Example: Sales with Ops gives Sales, Ops and a second Ops changes nothing, but the
            // first name has no leading ', ', so merging Sales into Sales gives Sales, Sales.
            if (!_roleName.Contains(", " + Role.RoleName))
                _roleName = _roleName + ", " + Role.RoleName;

            if (string.IsNullOrEmpty(_mid))
                _mid = Role.RoleId;
            else if (!_mid.Contains(Role.RoleId))
                _mid = _mid + "," + Role.RoleId;

            // Rights, policy flags and sharing settings touch separate members, so the order of
            // these three calls does not change the result.
            MergeRoleRights(Role);
            MergeRolePolicy(Role);
            MergeRoleSharing(Role);
        }

        public void FromString(string s)
        {
            string[] allp = s.Split('\n');
            _roleName = allp[0];

            //Create Default Right first
            Rights = GladRoleMgr.GetDefaultRoleRights();

            // Rights restart from the defaults on every call, so values from an earlier parse on
            // this instance are discarded.
            foreach (TallanorRoleRight Right in Rights)
            {
                _rightdict[Right.Id] = Right;
            }

            // Flesh out the rights 
            for (int i = 1; i < allp.Length; i++)
            {
                string[] pathrights = allp[i].Split('\t');

                // Lines with any other field count, such as blank lines or the empty piece after a
                // trailing newline, are ignored.
                if (pathrights.Length != 5)
                    continue;

                try
                {
                    // An id not found in _rightdict throws KeyNotFoundException and the line is
                    // skipped by the catch.
                    TallanorRoleRight Right = _rightdict[pathrights[0]];

                    // bool.Parse accepts True or False in any case; fields are assigned in order,
                    // so a bad value keeps the ones before it. Example: r1, True, False, x, True
                    // sets View true and Add false, then Edit fails and Delete keeps its default.
                    Right.View = bool.Parse(pathrights[1]);
                    Right.Add = bool.Parse(pathrights[2]);
                    Right.Edit = bool.Parse(pathrights[3]);
                    Right.Delete = bool.Parse(pathrights[4]);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns true when the id is indexed in _rightdict; a missing or null id throws inside
        /// the try and yields false with nothing changed. SetAddRight, SetEditRight and
        /// SetDeleteRight follow the same pattern for their flags.
        /// </summary>
        public bool SetViewRight(string id, bool right)
        {
            try
            {
                _rightdict[id].View = right;
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        public bool SetAddRight(string id, bool right)
        {
            try
            {
                _rightdict[id].Add = right;
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        public bool SetEditRight(string id, bool right)
        {
            try
            {
                _rightdict[id].Edit = right;
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        public bool SetDeleteRight(string id, bool right)
        {
            try
            {
                _rightdict[id].Delete = right;
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        private bool WildcardMatch(string s, string wildcard, bool case_sensitive)
        {
            // Regex.Escape turns * and ? into their escaped forms, which are then replaced by .*
            // and .; every other character stays literal and ^ and $ force a whole-string match.
            // Example: a*b? becomes ^a.*b.$, which matches axxbz but not axxb. A new Regex is
            // built on each call.
            string pattern = "^" + Regex.Escape(wildcard).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            Regex regex;

            if (case_sensitive)
                regex = new Regex(pattern);
            else
                regex = new Regex(pattern, RegexOptions.IgnoreCase);

            return regex.IsMatch(s);
        }

        private bool GroupContains(List<TallanorGroup> grps, string s)
        {
            // A null or empty group list gives false, which happens when the directory was not
            // queried or returned nothing.
            if (grps == null)
                return false;

            if (grps.Count == 0)
                return false;

            foreach (TallanorGroup grp in grps)
            {
                // Comparison is exact apart from case, against each group's Email and then its
                // UPN; wildcards do not apply to group matches.
                if (!string.IsNullOrEmpty(grp.Email))
                {
                    if (string.Compare(grp.Email, s, true) == 0)
                    {
                        return true;
                    }
                }

                if (!string.IsNullOrEmpty(grp.UPN))
                {
                    if (string.Compare(grp.UPN, s, true) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool MatchWhiteList(string Email, List<TallanorGroup> grps)
        {
            // An empty white list allows every address.
            if (string.IsNullOrEmpty(ShareEmailWhiteList))
                return true;

            // Entries are not trimmed, so a;  b holds an entry with a leading space that only
            // matches values starting with a space.
            string[] whites = ShareEmailWhiteList.Split(';');

            foreach (string email in whites)
            {
                // Empty entries produced by ;; or a trailing ; are skipped rather than matched.
                if (string.IsNullOrEmpty(email))
                {
                    continue;
                }

                // An entry accepts the email either as a wildcard pattern against it or by naming,
                // exactly, the email or UPN of one of the user's groups.
                if (WildcardMatch(Email, email, false))
                    return true;

                if (GroupContains(grps, email))
                    return true;
            }

            return false;
        }

        private bool MatchBlackList(string Email, List<TallanorGroup> grps)
        {
            // Mirrors MatchWhiteList with the opposite empty result: an empty black list blocks
            // nothing.
            if (string.IsNullOrEmpty(ShareEmailBlackList))
                return false;

            string[] whites = ShareEmailBlackList.Split(';');

            foreach (string email in whites)
            {
                if (string.IsNullOrEmpty(email))
                {
                    continue;
                }

                if (WildcardMatch(Email, email, false))
                    return true;

                if (GroupContains(grps, email))
                    return true;
            }

            return false;
        }

        public bool CanShareWithEmail(string Email, GladLDAP Ldap)
        {
            List<TallanorGroup> grps = null;

            // Checks run in a fixed order and the first failure returns false: sharing disabled,
            // then directory membership, then the white list, then the black list.
            if (DisableSharing)
                return false;

            if (OnlyShareWithADUser)
            {
                // When only directory users may receive shares, a null group list from the lookup
                // rejects the email.
                grps = Ldap.GetUserGroupByEmailOrUPN(Email);

                if (grps == null)
                    return false;
            }

            // Groups are fetched at most once and only when a flag or list needs them, so with
            // both lists empty and OnlyShareWithADUser off, Ldap is never used.
            if (!string.IsNullOrEmpty(ShareEmailBlackList) || !string.IsNullOrEmpty(ShareEmailWhiteList))
            {
                if (grps == null)
                {
                    grps = Ldap.GetUserGroupByEmailOrUPN(Email);
                }
            }

            // The black list runs after the white list, so it overrides it: white list a* and
            // black list ab accept ac but reject ab.
            if (!MatchWhiteList(Email, grps))
                return false;

            if (MatchBlackList(Email, grps))
                return false;

            return true;
        }

        public string ToString()
        {
            // Writes the form that FromString reads: RoleName, then one line per right with its Id
            // and four True or False values separated by tabs. A name containing a newline, or an
            // Id with a tab or newline, would not read back the same, and Rights must not be null.
            string ret = RoleName;

            foreach (TallanorRoleRight right in Rights)
            {
                ret += "\n";
                ret = ret + right.Id + "\t";
                ret = ret + right.View.ToString() + "\t" + right.Add.ToString() + "\t" + right.Edit.ToString() + "\t" + right.Delete.ToString();
            }

            return ret;
        }

        public void LoadRolePolicy()
        {
            // RoleId must parse as a GUID or this throws before any setting is read; a null list
            // leaves every setting unchanged.
            List<NamedValue> nvlist = ClusterSettings.GetUserSettings(new Guid(RoleId), "group_policy");

            if (nvlist != null)
            {
                foreach (NamedValue nv in nvlist)
                {
                    // Names match ignoring case but must include any @4 or @1 suffix shown, so a
                    // plain NoUserHomeDirectory entry is ignored. A flag becomes true only for the
                    // value true in any case; any other value, such as 1 or yes, sets it false.
                    // Names missing from the list keep their current value, unknown names are
                    // ignored and a repeated name takes its last value.
                    if (string.Compare(nv.Name, "AllowGuestUser", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            m_AllowGuestUser = true;
                        }
                        else
                        {
                            m_AllowGuestUser = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableHomeDirShare", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableHomeDirShare = true;
                        }
                        else
                        {
                            DisableHomeDirShare = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisablePublicLink", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisablePublicLink = true;
                        }
                        else
                        {
                            DisablePublicLink = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableFolderShare", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableFolderShare = true;
                        }
                        else
                        {
                            DisableFolderShare = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "NoUserHomeDirectory@4", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            NoUserHomeDirectory = true;
                        }
                        else
                        {
                            NoUserHomeDirectory = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "UserNoOfflineFolder", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            UserNoOfflineFolder = true;
                        }
                        else
                        {
                            UserNoOfflineFolder = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "UserNoCache", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            UserNoCache = true;
                        }
                        else
                        {
                            UserNoCache = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "NoAutoLogon", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            NoAutoLogon = true;
                        }
                        else
                        {
                            NoAutoLogon = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableFolderDownload@4", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableFolderDownload = true;
                        }
                        else
                        {
                            DisableFolderDownload = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisablePrivateFileDownload@4", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisablePrivateFileDownload = true;
                        }
                        else
                        {
                            DisablePrivateFileDownload = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableSearch", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableSearch = true;
                        }
                        else
                        {
                            DisableSearch = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "ApproveNewDevice", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            ApproveNewDevice = true;
                        }
                        else
                        {
                            ApproveNewDevice = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "ForceTwoFactor", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            ForceTwoFactor = true;
                        }
                        else
                        {
                            ForceTwoFactor = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "AlwaysTwoEmail", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            AlwaysTwoEmail = true;
                        }
                        else
                        {
                            AlwaysTwoEmail = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "OnlyShareWithADUser", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            OnlyShareWithADUser = true;
                        }
                        else
                        {
                            OnlyShareWithADUser = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableSettings@4", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableSettings = true;
                        }
                        else
                        {
                            DisableSettings = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableSharing", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableSharing = true;
                        }
                        else
                        {
                            DisableSharing = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "AddShortCutToDesktop", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            AddShortCutToDesktop = true;
                        }
                        else
                        {
                            AddShortCutToDesktop = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "LoginTimeLimit", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            LoginTimeLimit = true;
                        }
                        else
                        {
                            LoginTimeLimit = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableClientDownload", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableClientDownload = true;
                        }
                        else
                        {
                            DisableClientDownload = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableWebClient", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableWebClient = true;
                        }
                        else
                        {
                            DisableWebClient = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableRemoteAccess", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableRemoteAccess = true;
                        }
                        else
                        {
                            DisableRemoteAccess = false;
                        }
                    }

                    else if (string.Compare(nv.Name, "DisableMobileClient", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableMobileClient = true;
                        }
                        else
                        {
                            DisableMobileClient = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "NoShowUpdater", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            NoShowUpdater = true;
                        }
                        else
                        {
                            NoShowUpdater = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "RequirePasswordForShares", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            RequirePasswordForShares = true;
                        }
                        else
                        {
                            RequirePasswordForShares = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DisableOneTimePasswordForShares", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            DisableOneTimePasswordForShares = true;
                        }
                        else
                        {
                            DisableOneTimePasswordForShares = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "SyncDownThrottled@4", true) == 0)
                    {
                        if (string.Compare(nv.Value, "true", true) == 0)
                        {
                            SyncDownThrottled = true;
                        }
                        else
                        {
                            SyncDownThrottled = false;
                        }
                    }
                    else if (string.Compare(nv.Name, "DayTimeUploadBandwidth@1", true) == 0)
                    {
                        // String settings are stored verbatim with no parsing or range check.
                        DayTimeUploadBandwidth = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "DayTimeDownloadBandwidth@1", true) == 0)
                    {
                        DayTimeDownloadBandwidth = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "DayTimeStartHour@1", true) == 0)
                    {
                        DayTimeStartHour = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "DayTimeEndHour@1", true) == 0)
                    {
                        DayTimeEndHour = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "ShareEmailBlackList@1", true) == 0)
                    {
                        // Stored lists replace the current ones rather than extending them;
                        // joining lists happens only in MergeRoleSharing.
                        ShareEmailBlackList = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "ShareEmailWhiteList@1", true) == 0)
                    {
                        ShareEmailWhiteList = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "LoginStartHour", true) == 0)
                    {
                        LoginStartHour = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "LoginEndHour", true) == 0)
                    {
                        LoginEndHour = nv.Value;
                    }
                }
            }
        }

        public void LoadRoleUsers()
        {
            // Reads this role's role_users setting; RoleId must parse as a GUID or the call
            // throws.
            string role_users = ClusterSettings.GetSingleUserSetting(new Guid(RoleId), "roleusers", "role_users");

            if (string.IsNullOrEmpty(role_users))
            {
                // With no stored value RoleUserIDs becomes null while m_Users keeps its current
                // contents.
                RoleUserIDs = null;
            }
            else
            {
                string[] idss = role_users.Split('\n');
                // RoleUserIDs keeps every line as read, so it can hold entries that are not GUIDs,
                // such as an empty last line after a trailing newline.
                RoleUserIDs = idss;

                // A new list is built instead of clearing the old one, so a role sharing the old
                // list through the copy constructor keeps its members.
                this.m_Users = new List<Guid>();

                foreach (string id in idss)
                {
                    try
                    {
                        // Lines that do not parse as a GUID throw and are skipped, so m_Users can
                        // have fewer entries than RoleUserIDs; duplicate ids are kept.
                        m_Users.Add(new Guid(id));
                    }
                    catch (Exception) { }
                }
            }

            return;
        }
    }
}
