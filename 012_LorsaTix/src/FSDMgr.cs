/*
 * Maps a user's virtual path onto a storage descriptor. GetStorageDescriptor normalizes the path
 * and hands it to GetRootStorageDescriptor, which uses the first segment to choose between the
 * home root, the peer-share root and a named root item, then appends the remainder to
 * ResolvedPath. Root items are kept in the user's RootItemList or RecvItemList, keyed by lowercase
 * name and accessed under lock(User); on a miss they are built from the user's storage config,
 * published folders or received shares. Team and share items are resolved by recursing into
 * GetRootStorageDescriptor for the publishing user, and the result is written into the stored
 * descriptor. Failures come back as null or false, and exceptions are caught rather than passed to
 * callers.
 */
using System;
using System.Security.Cryptography;
using System.Security;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using user;

namespace LorsaTix
{
    public class FSDMgr
    {

        /// <summary>
        /// Resolves a team folder in the publisher's namespace. The publisher is found from
        /// Gsd.Publisher_UserGuid through FileSysUserCache, and Gsd.Folder is resolved as one of
        /// that user's paths. Returns false when the publisher is not cached, the folder does not
        /// resolve, or anything throws, including a malformed GUID string.
        /// </summary>
        public static bool ResolveTeamFSOD(FileSysObjectDescriptor fsd)
        {
            FileSysObjectDescriptor sourceFsd = null;
            try
            {
                Guid UserGuid = new Guid(fsd.Gsd.Publisher_UserGuid);
                FileSysUser SrcUser = FileSysUserCache.GetFileSysUser(UserGuid);
                if (SrcUser == null)
                {
                    return false;
                }



                // Rights are only ever cleared here and never granted. The effective
                // CanRead/CanWrite is therefore the intersection of the descriptor's current
                // flags, the publish access control and the source descriptor's flags.
                if (fsd.Gsd.AccessControl.CanRead == false)
                    fsd.CanRead = false;

                if (fsd.Gsd.AccessControl.CanWrite == false)
                    fsd.CanWrite = false;

                // This call can itself pass through GetFileSysObjectDescriptor and ResolveFSOD for
                // the publisher, so a chain of published folders resolves recursively.
                sourceFsd = GetRootStorageDescriptor(SrcUser, fsd.Gsd.Folder);
                if (sourceFsd == null)
                    return false;

                // The second narrowing and the six resolved fields are written inside the
                // Lock/Unlock pair. When fsd is the instance held in RootItemList, these writes
                // make ResolveFSOD return early on later lookups.
                fsd.Lock();
                if (sourceFsd.CanRead == false)
                    fsd.CanRead = false;
                if (sourceFsd.CanWrite == false)
                    fsd.CanWrite = false;
                fsd.ResolvedFSOTType = sourceFsd.ResolvedFSOTType;
                fsd.ResolvedGsd = sourceFsd.ResolvedGsd;
                fsd.ResolvedGsdHome = sourceFsd.ResolvedGsdHome;
                fsd.ResolvedPath = sourceFsd.ResolvedPath;
                fsd.ResolvedUserId = sourceFsd.ResolvedUserId;
                fsd.ResolvedDomainId = sourceFsd.ResolvedDomainId;
                fsd.Unlock();
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Resolves a received share folder or file with the same steps as ResolveTeamFSOD: find
        /// the publisher in the cache, narrow the access flags, resolve Gsd.Folder in the
        /// publisher's namespace, then copy the resolved fields across.
        /// </summary>
        public static bool ResolvePeerShareFSOD(FileSysObjectDescriptor fsd)
        {
            FileSysObjectDescriptor sourceFsd = null;
            try
            {
                Guid UserGuid = new Guid(fsd.Gsd.Publisher_UserGuid);
                FileSysUser SrcUser = FileSysUserCache.GetFileSysUser(UserGuid);
                if (SrcUser == null)
                {
                    return false;
                }



                if (fsd.Gsd.AccessControl.CanRead == false)
                    fsd.CanRead = false;

                if (fsd.Gsd.AccessControl.CanWrite == false)
                    fsd.CanWrite = false;

                sourceFsd = GetRootStorageDescriptor(SrcUser, fsd.Gsd.Folder);
                if (sourceFsd == null)
                    return false;

                fsd.Lock();
                if (sourceFsd.CanRead == false)
                    fsd.CanRead = false;
                if (sourceFsd.CanWrite == false)
                    fsd.CanWrite = false;
                fsd.ResolvedFSOTType = sourceFsd.ResolvedFSOTType;
                fsd.ResolvedGsd = sourceFsd.ResolvedGsd;
                fsd.ResolvedGsdHome = sourceFsd.ResolvedGsdHome;
                fsd.ResolvedPath = sourceFsd.ResolvedPath;
                fsd.ResolvedUserId = sourceFsd.ResolvedUserId;
                fsd.ResolvedDomainId = sourceFsd.ResolvedDomainId;
                fsd.Unlock();
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Dispatches on FSOTType: team folders go to ResolveTeamFSOD, and share folders and files
        /// go to ResolvePeerShareFSOD. Any other type whose ResolvedGsd is still null yields false,
        /// as does an exception.
        /// </summary>
        public static bool ResolveFSOD(FileSysUser User, FileSysObjectDescriptor fsd)
        {
            bool ret = false;
            try
            {
                // Local, mounted and home items set ResolvedGsd when they are built, so they pass
                // here at once. A cached team or share descriptor also passes here after its first
                // resolution.
                if (fsd.ResolvedGsd != null) return true;

                if (fsd.FSOTType == FileSysObjectType.FSOT_TEAM_FOLDER)
                {
                    ret = ResolveTeamFSOD(fsd);
                }
                else
                {
                    if (fsd.FSOTType == FileSysObjectType.FSOT_SHARE_FOLDER)
                    {
                        ret = ResolvePeerShareFSOD(fsd); ;
                    }
                    else
                    {
                        if (fsd.FSOTType == FileSysObjectType.FSOT_SHARE_FILE)
                        {
                            ret = ResolvePeerShareFSOD(fsd);
                        }
                    }
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Builds a FSOT_TEAM_FOLDER descriptor for each entry from GetPublishedFolders and caches
        /// each one whose key is new in RootItemList. Returns the one whose key matches Key
        /// ignoring case, or null. Resolved fields are left unset, so ResolveFSOD resolves these
        /// items later.
        /// </summary>
        public static FileSysObjectDescriptor LoadPublishedFolderStorageConfig(FileSysUser User, string RootFolderName, string Key)
        {
            FileSysObjectDescriptor fsd = null;
            List<ShareForSys> PublishedFolders = User.GetPublishedFolders();
            if (PublishedFolders == null)
                return null;
            bool AppendPostFix = true;

            // The domain setting decides the display suffix. With it on, a folder "Docs" becomes
            // "Docs (Team Folder)" with key "docs (team folder)", a marker
            // GetRootStorageDescriptor checks for later.
            AppendPostFix = User.m_Domain.m_AppendTeamFolder;
            string PostFix = " (Team Folder)";
            if (AppendPostFix == false) PostFix = "";
            foreach (ShareForSys d in PublishedFolders)
            {
                FileSysObjectDescriptor tfsd = null;
                VelteZoDescriptor nd = new VelteZoDescriptor(d);
                string NameString = nd.Name + PostFix;
                if (AppendPostFix == false) NameString = nd.Name;
                nd.Name = NameString;
                nd.NameAlias = NameString;

                tfsd = new FileSysObjectDescriptor();
                tfsd.Key = NameString.ToLower();
                tfsd.Name = NameString;
                tfsd.UserId = User.UserId; // The user search for it
                tfsd.Gsd = nd;
                // published folder
                tfsd.FSOTType = FileSysObjectType.FSOT_TEAM_FOLDER;
                tfsd.CanShare = d.CanShare;
                // RootItemList is shared with other lookups on the same user, so the check and the
                // add happen together under lock(User).
                lock (User)
                {
                    if (User.RootItemList.ContainsKey(tfsd.Key) == false)
                        User.RootItemList.Add(tfsd.Key, tfsd);
                }

                if (string.Compare(Key, tfsd.Key, true) == 0)
                    fsd = tfsd;

            }
            return fsd;
        }

        /// <summary>
        /// Builds a descriptor for each received share of the user's email, caches each new key in
        /// RecvItemList and returns the one matching Key ignoring case. It takes no lock itself;
        /// GetShareFileSysObjectDescriptor calls it while already holding lock(User).
        /// </summary>
        public static FileSysObjectDescriptor LoadRecvItemStorageConfig(FileSysUser User, string RootFolderName, string Key)
        {
            FileSysObjectDescriptor fsd = null;
            List<PeerShareReceived> Items = GladPeerShare.EnumRecivedSharedObjects(User.UserEmail);
            if (Items == null)
                return null;

            foreach (PeerShareReceived d in Items)
            {

                FileSysObjectDescriptor tfsd = null;
                VelteZoDescriptor nd = new VelteZoDescriptor(d);
                nd.Endpoint = "ShortCircuitUrlToNamespace"; // Don't need EP server
                // The sharer's first name marks the display name. A folder "Plans" from sharer F
                // becomes "Plans (Shared by F)", while a file "a.txt" becomes "(Shared by F)
                // a.txt".
                string NameString = "(Shared by " + d.FirstName + ")";
                string FullNameString = null;
                if (d.IsDir)
                {
                    FullNameString = nd.Name + " " + NameString;
                }
                else
                {
                    FullNameString = NameString + " " + nd.Name;
                }

                nd.IsDir = d.IsDir;
                nd.FileSize = d.FileSize;
                nd.VendorData = d.PkId.ToString("N");
                nd.NameAlias = FullNameString; // non-team folder

                tfsd = new FileSysObjectDescriptor();
                tfsd.Key = FullNameString.ToLower();
                tfsd.Name = FullNameString;
                tfsd.UserId = User.UserId; // The user search for it
                tfsd.Gsd = nd;

                // The IsDir flag picks FSOT_SHARE_FOLDER or FSOT_SHARE_FILE; ResolveFSOD sends
                // both types to ResolvePeerShareFSOD.
                if (d.IsDir)
                    tfsd.FSOTType = FileSysObjectType.FSOT_SHARE_FOLDER;
                else
                    tfsd.FSOTType = FileSysObjectType.FSOT_SHARE_FILE;
                if (User.RecvItemList.ContainsKey(tfsd.Key) == false)
                    User.RecvItemList.Add(tfsd.Key, tfsd);

                if (string.Compare(Key, tfsd.Key, true) == 0)
                    fsd = tfsd;
            }
            return fsd;
        }

        /// <summary>
        /// Builds a root-item descriptor in three tiers. A storage config registered under
        /// RootFolderName gives a local or mounted folder resolved to itself. Failing that, a
        /// non-admin user gets a matching published team folder. Otherwise the result is the user's
        /// home folder, with RootFolderName as a folder inside it.
        /// </summary>
        public static FileSysObjectDescriptor LoadCurrentStorageConfig(FileSysUser User, string RootFolderName, string Key)
        {
            FileSysObjectDescriptor fsd = null;
            VelteZoDescriptor nd = null;
            nd = User.GetStoreConfig(RootFolderName);
            if (nd != null)
            {
                fsd = new FileSysObjectDescriptor();
                fsd.Key = Key;
                fsd.Name = RootFolderName;
                fsd.UserId = User.UserId; // The user search for it
                fsd.Gsd = nd;

                // A Gsd.Guid equal to LocalFolderServiceId, compared as text ignoring case, marks
                // a local folder; any other service is treated as mounted.
                if (string.Compare(fsd.Gsd.Guid, FileSysUser.LocalFolderServiceId.ToString(), true) == 0)
                {
                    fsd.FSOTType = FileSysObjectType.FSOT_LOCAL_FOLDER;
                }
                else
                {
                    fsd.FSOTType = FileSysObjectType.FSOT_MOUNTED_FOLDER;
                }

                // The resolved fields point at the config itself with an empty ResolvedPath, so
                // ResolveFSOD returns true with no further lookup.
                fsd.ResolvedGsdHome = User.GetHomeStoreConfig();
                fsd.ResolvedGsd = fsd.Gsd;
                fsd.ResolvedPath = "";
                fsd.ResolvedUserId = User.UserId; ;
                fsd.ResolvedDomainId = User.DomainId;
                fsd.ResolvedFSOTType = fsd.FSOTType;
                return fsd;
            }
            else
            {
                // Published folder def is in CurrentStorage 
                // But if it is not there, It could be older/synchronized version so check.
                // In order to list Team folders you MUST be logged in as a user
                if (User.IsAdmin == false)
                {
                    // As a side effect, every published folder is loaded into RootItemList here,
                    // even when none of them matches Key.
                    fsd = LoadPublishedFolderStorageConfig(User, RootFolderName, Key);
                    if (fsd != null)
                        return fsd;
                }
                //  We still don't know if it is home or team folder so return home one
                fsd = new FileSysObjectDescriptor();
                // In the home fallback, a root name such as "Docs" resolves to the path "Docs"
                // inside the user's home storage.
                fsd.Key = Key;
                fsd.Name = RootFolderName;
                fsd.UserId = User.UserId; // The user search for it
                fsd.Gsd = User.GetHomeStoreConfig();
                fsd.FSOTType = FileSysObjectType.FSOT_HOME_FOLDER;

                fsd.ResolvedGsdHome = fsd.Gsd;
                fsd.ResolvedGsd = fsd.Gsd;
                fsd.ResolvedPath = RootFolderName;
                fsd.ResolvedUserId = User.UserId; ;
                fsd.ResolvedDomainId = User.DomainId;
                fsd.ResolvedFSOTType = fsd.FSOTType;

                // When the home config names a publisher, the lookup is redirected into that
                // user's storage. An empty StorageName or the home-storage string selects the
                // publisher's home config. Any other name loads that storage's "service_storage"
                // XML from the publisher's cluster settings.
                if (IsGoodGuid(fsd.Gsd.Publisher_UserGuid))
                {
                    Guid OrginUserId = new Guid(fsd.Gsd.Publisher_UserGuid);
                    VelteZoDescriptor orgngsd = null;

                    if (string.IsNullOrEmpty(fsd.Gsd.StorageName) || string.Compare(fsd.Gsd.StorageName, Common.HomeStorageServiceString, true) == 0)
                    {
                        FileSysUser SrcUser = FileSysUserCache.GetFileSysUser(OrginUserId);
                        if (SrcUser != null)
                            orgngsd = SrcUser.GetHomeStoreConfig();
                    }
                    else
                    {
                        // Resolve it to published folder
                        Guid ConfigId = FenlaLix.GetUserConfigId(OrginUserId.ToString());
                        string Data = user.ClusterSettings.GetSingleUserSetting(ConfigId, fsd.Gsd.StorageName, "service_storage");
                        if (string.IsNullOrEmpty(Data) == false)
                        {
                            orgngsd = new VelteZoDescriptor();
                            orgngsd.fromXml(Data);
                        }
                    }

                    if (orgngsd != null)
                    {
                        fsd.ResolvedGsdHome = orgngsd;
                        fsd.ResolvedGsd = orgngsd;
                        // For example, Gsd.Folder "shared" and RootFolderName "Docs" give
                        // ResolvedPath "shared/Docs" in the publisher's storage. If neither source
                        // yields a config, the descriptor stays on the user's own home.
                        fsd.ResolvedPath = fsd.Gsd.Folder + "/" + RootFolderName; ;
                    }
                }
                return fsd;
            }
        }

        /// <summary>
        /// Looks up a root item by name, case-insensitively through a lowercase key. It tries
        /// RootItemList first, then LoadCurrentStorageConfig, then ResolveFSOD. Callers get a new
        /// descriptor constructed from the stored one rather than the stored instance, or null on
        /// failure; exceptions are traced.
        /// </summary>
        public static FileSysObjectDescriptor GetFileSysObjectDescriptor(FileSysUser User, string RootFolderName)
        {
            FileSysObjectDescriptor fsd = null;
            string Key = RootFolderName.ToLower();
            try
            {
                lock (User)
                {
                    if (User.RootItemList.ContainsKey(Key))
                    {
                        fsd = User.RootItemList[Key];
                    }
                }
                if (fsd == null)
                {
                    // Loading runs outside lock(User), so another thread may add the same key in
                    // the meantime. That is why the add below checks ContainsKey again first.
                    fsd = LoadCurrentStorageConfig(User, RootFolderName, Key);
                    if (fsd == null)
                    {
                        Trace.WriteLine("[Namespace]GetFileSysObjectDescriptor: Load current storage failed:" + User.UserId + "," + RootFolderName);
                        return null;
                    }
                    // These are nor cached (and can be modified, and may never be removed from the RootItemList !!!)
                    if (fsd.FSOTType != FileSysObjectType.FSOT_HOME_FOLDER && fsd.FSOTType != FileSysObjectType.FSOT_HOME_FILE)
                    {
                        lock (User)
                        {
                            if (User.RootItemList.ContainsKey(Key) == false)
                                User.RootItemList.Add(Key, fsd);
                        }
                    }
                }

                // For a cached team folder, fsd is the instance stored in RootItemList, so
                // ResolveFSOD writes its resolved fields into that entry.
                if (ResolveFSOD(User, fsd))
                {
                    return new FileSysObjectDescriptor(fsd);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[Namespace]GetFileSysObjectDescriptor: exception:" + User.UserId + "," + RootFolderName + "," + e.Message + "," + e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Performs the same lookup for received shares, using RecvItemList and
        /// LoadRecvItemStorageConfig. Here the lookup, load, caching and resolution all run inside
        /// one lock(User). Exceptions give null without a trace.
        /// </summary>
        public static FileSysObjectDescriptor GetShareFileSysObjectDescriptor(FileSysUser User, string RootFolderName)
        {
            FileSysObjectDescriptor fsd = null;
            string Key = RootFolderName.ToLower();
            try
            {
                lock (User)
                {
                    if (User.RecvItemList.ContainsKey(Key))
                    {
                        fsd = User.RecvItemList[Key];
                    }
                    if (fsd == null)
                    {
                        fsd = LoadRecvItemStorageConfig(User, RootFolderName, Key);
                        if (fsd == null)
                            return null;
                        if (User.RecvItemList.ContainsKey(Key) == false)
                            User.RecvItemList.Add(Key, fsd);
                    }
                    if (ResolveFSOD(User, fsd))
                    {
                        return new FileSysObjectDescriptor(fsd);
                    }
                }

            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns true when the string parses with the Guid(string) constructor. Null or empty
        /// strings give false, and unparsable ones give false through the caught exception.
        /// </summary>
        public static bool IsGoodGuid(string GuidString)
        {
            if (string.IsNullOrEmpty(GuidString))
            {
                return false;
            }
            else
            {
                Guid Id = Guid.Empty;
                // Not string.empty but not a valid Guid format
                try
                {
                    Id = new Guid(GuidString);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Looks for ".." as a whole segment, splitting on both '/' and '\\' and trimming spaces.
        /// So "a/ .. /b" and "a\\..\\b" are caught, while "a..b" is not.
        /// </summary>
        private static bool HasParentSegment(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            foreach (string segment in path.Split('/', '\\'))
            {
                if (segment.Trim() == "..")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a path within one user's namespace to a descriptor. An empty path or "/" gives the
        /// home root. Otherwise the first segment names either the peer-share root
        /// (Common.PeerShareFolderGuidString) or a root item, and the remainder is appended to
        /// ResolvedPath. Team and share resolution also call this with a publisher and a stored
        /// folder path.
        /// </summary>
        public static FileSysObjectDescriptor GetRootStorageDescriptor(FileSysUser User, string path)
        {
            FileSysObjectDescriptor fsd = null;
            string FilePartLeft = "";
            string FilePartRight = "";
            VelteZoDescriptor gsd = null;
            if (string.IsNullOrEmpty(path) || string.Compare(path, "/") == 0)
            {
                gsd = User.GetHomeStoreConfig();
                if (gsd == null)
                {
                    Trace.WriteLine("[Namespace]GetRootStorageDescriptorbyUserId: failed to get user home storage:" + User.UserId);
                    return null;
                }
                else
                {
                    fsd = new FileSysObjectDescriptor();
                    fsd.ResolvedGsdHome = gsd;
                    fsd.ResolvedGsd = gsd;
                    fsd.ResolvedPath = "";
                    fsd.ResolvedUserId = User.UserId;
                    fsd.ResolvedDomainId = User.DomainId;
                    fsd.ResolvedFSOTType = FileSysObjectType.FSOT_HOME_ROOT;

                    // Redirects the home root the same way LoadCurrentStorageConfig does, except
                    // that ResolvedPath is the publisher's folder alone, with no root name
                    // appended.
                    if (IsGoodGuid(gsd.Publisher_UserGuid))
                    {
                        Guid OrginUserId = new Guid(gsd.Publisher_UserGuid);
                        VelteZoDescriptor orgngsd = null;

                        FileSysUser SrcUser = FileSysUserCache.GetFileSysUser(OrginUserId);
                        if (string.IsNullOrEmpty(gsd.StorageName) || string.Compare(gsd.StorageName, Common.HomeStorageServiceString, true) == 0)
                        {
                            if (SrcUser != null)
                                orgngsd = SrcUser.GetHomeStoreConfig();
                        }
                        else
                        {
                            // Resolve it to published folder
                            Guid ConfigId = FenlaLix.GetUserConfigId(OrginUserId.ToString());

                            string Data = user.ClusterSettings.GetSingleUserSetting(ConfigId, gsd.StorageName, "service_storage");
                            if (string.IsNullOrEmpty(Data) == false)
                            {
                                orgngsd = new VelteZoDescriptor();
                                orgngsd.fromXml(Data);
                            }
                        }

                        if (orgngsd != null)
                        {
                            fsd.ResolvedGsdHome = orgngsd;
                            fsd.ResolvedGsd = orgngsd;
                            // Somewhat hack - to fix the double substitution, remove the from folder name
                            fsd.ResolvedPath = gsd.Folder;
                        }
                    }

                    // Both FSOTType and ResolvedFSOTType are FSOT_HOME_ROOT, whether or not the
                    // home was redirected.
                    fsd.Gsd = gsd;
                    fsd.UserId = User.UserId; // The user search for it
                    fsd.FSOTType = FileSysObjectType.FSOT_HOME_ROOT;

                    return fsd;
                }
            }
            else
            {
                // Paths containing ".." are refused here as well as in GetStorageDescriptor,
                // because team and share resolution reach this method directly.
                if (HasParentSegment(path))
                {
                    Trace.WriteLine("[Namespace]GetRootStorageDescriptor: invalid path:" + User.UserId + "," + path);
                    return null;
                }
                // Splits off the first segment after at most one leading '/'. "/Docs/a/b" gives
                // left "Docs" and right "a/b"; "Docs" gives left "Docs" and an empty right.
                int istart = path.IndexOf('/');
                if (istart == 0)
                {
                    path = path.Substring(1);
                    istart = path.IndexOf('/');
                }
                if (istart == -1)
                {
                    FilePartLeft = path;
                }
                else
                {
                    FilePartLeft = path.Substring(0, istart);
                    FilePartRight = path.Substring(istart + 1);
                }

                // Shared to me / register to my mail
               // Shared with me

                if (string.Compare(FilePartLeft, Common.PeerShareFolderGuidString, true) == 0)
                {
                    // Top level list
                    if (string.IsNullOrEmpty(FilePartRight))
                    {
                        // A bare share-root path gives a listing descriptor of type
                        // FSOT_SHARE_ROOT on the user's home storage.
                        fsd = new FileSysObjectDescriptor();
                        fsd.ResolvedGsdHome = User.GetHomeStoreConfig();
                        fsd.ResolvedGsd = fsd.ResolvedGsdHome;
                        fsd.ResolvedPath = "";
                        fsd.ResolvedUserId = User.UserId;
                        fsd.ResolvedDomainId = User.DomainId;
                        fsd.ResolvedFSOTType = FileSysObjectType.FSOT_SHARE_ROOT;

                        fsd.Gsd = fsd.ResolvedGsdHome;
                        fsd.UserId = User.UserId; // The user search for it
                        fsd.FSOTType = FileSysObjectType.FSOT_SHARE_ROOT;
                    }
                    else
                    {
                        // Under the share root, the next segment names the received item and the
                        // rest stays in FilePartRight. For example, "<share>/Plans (Shared by
                        // F)/x" looks up "Plans (Shared by F)" with right "x".
                        path = FilePartRight;

                        istart = path.IndexOf('/');
                        if (istart == 0)
                            path = path.Substring(1);
                        istart = path.IndexOf('/');
                        if (istart == -1)
                        {
                            FilePartLeft = path;
                            FilePartRight = "";
                        }
                        else
                        {
                            FilePartLeft = path.Substring(0, istart);
                            FilePartRight = path.Substring(istart + 1);
                        }
                        fsd = GetShareFileSysObjectDescriptor(User, FilePartLeft);
                    }
                }
                else
                {
                    fsd = GetFileSysObjectDescriptor(User, FilePartLeft);
                }
                if (fsd == null)
                    return null;

                // A first segment containing "(Team Folder)" (case-sensitive) must resolve to a
                // team folder. If it does not, the RootItemList entry under that name is evicted
                // and null is returned, so the next lookup builds it again.
                if (-1 != FilePartLeft.IndexOf("(Team Folder)"))
                {
                    if (fsd.FSOTType != FileSysObjectType.FSOT_TEAM_FOLDER)
                    {
                        try
                        {
                            lock (User)
                            {
                                try
                                {
                                    if (User.RootItemList.ContainsKey(FilePartLeft.ToLower()))
                                    {
                                        User.RootItemList.Remove(FilePartLeft.ToLower());
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        return null;
                    }
                }
                // Add sub folder info
                if (!string.IsNullOrEmpty(FilePartRight))
                {
                    // For example, ResolvedPath "shared/Docs" with right "a/b" gives
                    // "shared/Docs/a/b", and an empty ResolvedPath gives "a/b".
                    if (!string.IsNullOrEmpty(fsd.ResolvedPath))
                        fsd.ResolvedPath = fsd.ResolvedPath + "/" + FilePartRight;
                    else
                        fsd.ResolvedPath = FilePartRight;
                }
                return fsd;
            }
        }

        // Web service does it, GetFileSysUser can be null. It will quit cleanly.
        public static FileSysObjectDescriptor GetStorageDescriptor(Guid UserId, string path, bool CheckParent = false)
        {
            // Resolves a path by user id. Returns null when the user is not in FileSysUserCache or
            // the path holds a ".." segment. With CheckParent, the last segment is split off, the
            // parent is resolved, and the segment is appended to ResolvedPath, so the leaf need
            // not be a root item itself.
            string appendfile = "";
            int ipos = 0;
            FileSysObjectDescriptor fsd = null;
            FileSysUser User = FileSysUserCache.GetFileSysUser(UserId);
            if (User == null) return null;

            // Doubled slashes are collapsed and '|' becomes '+' before any other checks run.
            path = path.Replace("//", "/");
            path = path.Replace("|", "+");

            if (HasParentSegment(path))
                return null;

            // Remove trialing "/" (but keep folder that is calles /asdsdf/)
            ipos = path.LastIndexOf('/');
            // For example, "/Docs/" becomes "/Docs", and "/" becomes "", which selects the home
            // root.
            if (ipos != -1 && ipos == path.Length - 1)
            {
                path = path.Substring(0, ipos);
            }

            // RelativePath keeps the normalized full path, taken before CheckParent strips the
            // leaf.
            string RelativePath = path;
            if (CheckParent)
            {
                // With CheckParent, "/Docs/a/c.txt" resolves "Docs/a" and ends with ResolvedPath
                // ".../a/c.txt". "/c.txt" resolves "", the home root, and gives ResolvedPath
                // "c.txt" unless the home is redirected.
                ipos = path.IndexOf('/');
                if (ipos == 0)
                {
                    path = path.Substring(1);
                }
                ipos = path.LastIndexOf('/');
                if (ipos != -1)
                {
                    appendfile = path.Substring(ipos + 1);
                    path = path.Substring(0, ipos);
                }
                else
                {
                    appendfile = path;
                    path = "";
                }
            }

            fsd = GetRootStorageDescriptor(User, path);
            if (fsd != null)
            {
                if (CheckParent && !string.IsNullOrEmpty(appendfile))
                {
                    if (string.IsNullOrEmpty(fsd.ResolvedPath))
                        fsd.ResolvedPath = appendfile;
                    else
                        fsd.ResolvedPath = fsd.ResolvedPath + "/" + appendfile;
                }
                fsd.RelativePath = RelativePath;
            }
            return fsd;
        }
    }
}
