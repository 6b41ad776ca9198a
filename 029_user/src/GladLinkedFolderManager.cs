/*
 * Maps cloud folder paths to local folders on registered devices and reports those mappings as
 * GladLinkedFolder lists. Linked folders live in the owner's "linked_folders" settings, keyed by
 * cloud path, a newline and the device instance id, with the local path as the value. Attached
 * folders come from XML descriptors in "service_storage" settings, which are read at domain level
 * for admin users and at user level otherwise, and are parsed with VelteZoDescriptor. Query
 * methods resolve the owner or device first, then put attached entries ahead of linked ones. Add
 * and delete write the settings and record a change-log entry whose path passes through
 * ResolveServoPath.
 */
using System;
using System.Collections.Generic;

namespace user
{ 
    public class GladLinkedFolderManager
    {
        /// <summary>
        /// Returns at most one attached entry first, then every linked entry for the exact
        /// FolderPath on any registered device. OwnerId must be a GUID string; new Guid throws on a
        /// malformed or null value, and that exception is not caught here. An unknown owner yields
        /// an empty list, not null.
        /// </summary>
        public static List<GladLinkedFolder> GetLinkedFolders(string OwnerId, string FolderPath)
        {
            List<GladLinkedFolder> lFolders = new List<GladLinkedFolder>();

            SingleUser su = FenlaLix.GetUserObject(new Guid(OwnerId));
            if (su == null) return lFolders;
            // The exact-key lookup runs first, and the scan of all storage entries runs only when
            // it finds nothing, so an entry found by key wins over one matched by name.
            GladLinkedFolder Att = GetAttachedFolderEntry(su, FolderPath);
            if (Att == null) Att = GetInplaceAttachedFolderEntry(su, FolderPath);
            if (Att != null) lFolders.Add(Att);

            LoadLinkedFolder(su, lFolders, FolderPath);
            return lFolders;
        }

        /// <summary>
        /// Collects every folder bound to one device: first attached folders whose descriptor
        /// HostId matches the device, then linked folders whose key names the device. An unknown
        /// device or owner gives an empty list.
        /// </summary>
        public static List<GladLinkedFolder> GetLinkedFoldersForDevice(string InstanceId)
        {
            GladDBDeviceNode gdb= GladDBDevices.GetDevice(InstanceId);
            List<GladLinkedFolder> lFolders = new List<GladLinkedFolder>();
            if (gdb == null) return lFolders;
            SingleUser su = FenlaLix.GetUserObject(new Guid(gdb.UserId));
            if (su == null) return lFolders;
            LoadLinkedFolderForDeviceAttached(su, gdb, lFolders);
            LoadLinkedFolderForDeviceLinked(su, gdb, lFolders);
            return lFolders;
        }

        /// <summary>
        /// Reads back the local path stored by AddLinkedFolder for this cloud path and device. It
        /// uses the same path + newline + device id key in the device owner's settings and returns
        /// null when the device is unknown.
        /// </summary>
        public static string GetLinkedLocalFolder(string FoderPath, string DeviceId)
        {
            GladDBDeviceNode gdb = GladDBDevices.GetDevice(DeviceId);
            if (gdb == null) return null;
            return ClusterSettings.GetSingleUserSetting(new Guid(gdb.UserId),
                FoderPath + "\n" + DeviceId, "linked_folders");
        }

        /// <summary>
        /// Resolves the owner through the device record, so the device must already be registered;
        /// otherwise nothing is written and false is returned.
        /// </summary>
        public static bool AddLinkedFolder(string CloudFolderPath, string LocalPath, string DeviceId)
        {
            GladDBDeviceNode gdb = GladDBDevices.GetDevice(DeviceId);
            if (gdb == null) return false;
            SingleUser su = FenlaLix.GetUserObject(new Guid(gdb.UserId));
            if (su == null) return false;
            // Add-or-update means a second call for the same cloud path and device replaces the
            // stored local path instead of adding a duplicate.
            bool bRet = ClusterSettings.AddOrUpdateUserSetting(su.UserGuid, CloudFolderPath + "\n" + DeviceId, LocalPath, "linked_folders");
            // Logs the addition against the device owner. The path given to the log goes through
            // ResolveServoPath, while the stored setting keeps the raw CloudFolderPath.
            GladDBFileChangeLog.AddChangeLogEntry(
                                                gdb.DomainId.ToString(),
                                                gdb.UserEmail,
                                                gdb.UserId.ToString(),
                                                FileSysOperationType.linked_folder_added.ToString(),
                                                DeviceId,
                                                gdb.UserId.ToString(),
                                                DeviceId,
                                                ResolveServoPath(su,CloudFolderPath),
                                                LocalPath, "lonked_folder");
            return bRet;
        }

        /// <summary>
        /// Rewrites a storage-share path into server/path form, only for admin users on the servo
        /// edition; every other case returns p unchanged. The descriptor is looked up under the
        /// domain with p itself as the key. Example: FileSvr "fs1" and p "fs1_docs" give
        /// "fs1/docs". Replace drops every occurrence of the prefix, so "fs1_a/fs1_b" becomes
        /// "fs1/a/b".
        /// </summary>
        public static string ResolveServoPath(SingleUser su, string p)
        {
            if (!su.IsAdmin) return p;
            if (!TallanorCloud.IsServoEdition()) return p; 
            string ss = ClusterSettings.GetSingleUserSetting(su.DomainId, p, @"service_storage");
            if (string.IsNullOrEmpty(ss)) return p;
            // A descriptor that fails to parse is ignored and p comes back unchanged.
            try
            {
                VelteZoDescriptor storageDescriptor = new VelteZoDescriptor();
                storageDescriptor.fromXml(ss);
                if (storageDescriptor.IsSysShare && !string.IsNullOrEmpty(storageDescriptor.FileSvr) 
                    && p.StartsWith(storageDescriptor.FileSvr + "_"))
                {
                    return storageDescriptor.FileSvr + "/" + p.Replace(storageDescriptor.FileSvr + "_", "");
                }
            }
            catch (Exception ex)
            {
            }
            return p;
        }

        /// <summary>
        /// Writes the same linked_folders key as the device-based overload but skips the device
        /// lookup and the change log, so the caller supplies the owner GUID directly.
        /// </summary>
        public static bool AddLinkedFolder(Guid UserGuid, string CloudFolderPath, string LocalPath, string DeviceId)
        {           
            return ClusterSettings.AddOrUpdateUserSetting(UserGuid, CloudFolderPath + "\n" + DeviceId, LocalPath, "linked_folders");
        }

        /// <summary>
        /// Removes the path + newline + device key from the device owner's settings and logs the
        /// removal. An unknown device or owner returns false before anything is touched.
        /// </summary>
        public static bool DeleteinkedFolder(string CloudFolderPath, string DeviceId)
        {
            GladDBDeviceNode gdb = GladDBDevices.GetDevice(DeviceId);
            if (gdb == null) return false;
            SingleUser su = FenlaLix.GetUserObject(new Guid(gdb.UserId));
            if (su == null) return false;
            bool bRet = ClusterSettings.DeleteUserSetting(su.UserGuid, CloudFolderPath + "\n" + DeviceId, "linked_folders", null);
            // Unlike the add path, the log's local-path field carries the fixed text "web" instead
            // of a local folder.
            GladDBFileChangeLog.AddChangeLogEntry(
                                                gdb.DomainId.ToString(),
                                                gdb.UserEmail,
                                                gdb.UserId.ToString(),
                                                FileSysOperationType.linked_folder_removed.ToString(),
                                                DeviceId,
                                                gdb.UserId.ToString(),
                                                DeviceId,
                                                ResolveServoPath(su, CloudFolderPath),
                                                @"web", "lonked_folder");
            return bRet;
        }

        /// <summary>
        /// Turns storage descriptors hosted on this device into attached entries. Each descriptor
        /// is matched by HostId against the device instance id, ignoring case, and must have a
        /// non-empty Loc.
        /// </summary>
        private static void LoadLinkedFolderForDeviceAttached(SingleUser su, GladDBDeviceNode gdb, List<GladLinkedFolder> lFolders)
        {
            List<NamedValue> attachSettings = null;
            if (su.IsAdmin)
            attachSettings = ClusterSettings.GetUserSettings(su.DomainId, @"service_storage");
            else
            attachSettings = ClusterSettings.GetUserSettings(su.UserGuid, @"service_storage");
            if (attachSettings == null || attachSettings.Count == 0) return;
            foreach (NamedValue nv in attachSettings)
            {
                // The home storage entry is never reported as a device folder.
                if (nv.Name == Common.HomeStorageServiceString) continue;
                // A descriptor that fails to parse or lacks a needed field is skipped without
                // stopping the loop.
                try
                {
                    VelteZoDescriptor storageDescriptor = new VelteZoDescriptor();                   
                    storageDescriptor.fromXml(nv.Value);
                    storageDescriptor.NameAlias = storageDescriptor.Name;
                    if (storageDescriptor.IsDeleted) continue;
                    if (string.Compare(storageDescriptor.HostId, gdb.InstanceId, true)==0 && !string.IsNullOrEmpty(storageDescriptor.Loc))
                    {
                        GladLinkedFolder lf = new GladLinkedFolder();
                        lf.CloudFolder = storageDescriptor.Name;
                        lf.HostId = storageDescriptor.HostId;
                        lf.HostName = gdb.HostName;
                        lf.LocalFolder = storageDescriptor.Loc;
                        lf.OwnerId = su.UserGuid.ToString();
                        lf.Type = GladLinkedFolderType.ATTACHED_FOLDER;
                        // The type is chosen in order: attached by default, proxied when LocalMode
                        // is "Proxied" in any letter case, and in-place when Loc contains '|'.
                        // In-place overrides proxied because it is checked last.
                        if (!string.IsNullOrEmpty(storageDescriptor.LocalMode)
                            && string.Compare(storageDescriptor.LocalMode, "Proxied", true) == 0)
                            lf.Type = GladLinkedFolderType.PROXIED_FOLDER;
                        // For in-place entries only the text before the first '|' is the local
                        // folder; for example, Loc "C:\share|x" yields "C:\share".
                        if (lf.LocalFolder.Contains("|"))
                        {
                            string[] fpp_parts = storageDescriptor.Loc.Split('|');
                            lf.LocalFolder = fpp_parts[0];
                            lf.Type = GladLinkedFolderType.AttachedInPlace;
                        }
                        lFolders.Add(lf);
                    }
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Returns linked entries whose key's device part equals this device's instance id. That
        /// comparison is ordinal and case-sensitive, unlike the attached-folder match.
        /// </summary>
        private static void LoadLinkedFolderForDeviceLinked(SingleUser su, GladDBDeviceNode gdb, List<GladLinkedFolder> lFolders)
        {
            List<NamedValue> linkedFolders = ClusterSettings.GetUserSettings(su.UserGuid, "linked_folders");
            if (linkedFolders == null || linkedFolders.Count == 0) return;

            foreach (NamedValue nv in linkedFolders)
            {
                string[] FolderPath = nv.Name.Split('\n');
                // Keys without a newline do not follow the path + device format and are skipped.
                if (FolderPath.Length < 2) continue;
                if (string.Compare(gdb.InstanceId, FolderPath[1]) != 0) continue;
                // The device is looked up again by the key's id to fill HostName, and an entry
                // whose device record is gone is dropped.
                GladDBDeviceNode gdb_loader = GladDBDevices.GetDevice(FolderPath[1]);
                if (gdb_loader == null) continue;
                 GladLinkedFolder lf = new GladLinkedFolder();
                  lf.CloudFolder = FolderPath[0];
                  lf.HostId = FolderPath[1];
                  lf.HostName = gdb_loader.HostName;
                  lf.LocalFolder = nv.Value;
                  lf.OwnerId = su.UserGuid.ToString();
                  lf.Type = GladLinkedFolderType.LINKED_FOLDR;
                  lFolders.Add(lf);
            }
        }

        /// <summary>
        /// Appends linked entries for one cloud path on every device. The path part of the key must
        /// match exactly and case-sensitively, and entries whose device is no longer registered are
        /// left out.
        /// </summary>
        private static void LoadLinkedFolder(SingleUser su, List<GladLinkedFolder> lFolders, string FolderPath)
        {
            List<NamedValue> linkedFolders = ClusterSettings.GetUserSettings(su.UserGuid, "linked_folders");
            if (linkedFolders == null || linkedFolders.Count == 0) return;

            foreach (NamedValue nv in linkedFolders)
            {
                string[] vals = nv.Name.Split('\n');
                if (vals.Length < 2) continue;
                if (string.Compare(FolderPath, vals[0]) != 0) continue;
                GladDBDeviceNode gdb = GladDBDevices.GetDevice(vals[1]);
                if (gdb == null) continue;
                GladLinkedFolder lf = new GladLinkedFolder();
                lf.CloudFolder = vals[0];
                lf.HostId = vals[1];
                lf.HostName = gdb.HostName;
                lf.LocalFolder = nv.Value;
                lf.OwnerId = su.UserGuid.ToString();
                lf.Type = GladLinkedFolderType.LINKED_FOLDR;
                lFolders.Add(lf);
            }
        }

        /// <summary>
        /// Lists every linked entry of the user without device lookups, so HostName stays empty and
        /// entries for removed devices are still returned. A single leading '/' is stripped from
        /// the cloud path, so "/Docs" becomes "Docs".
        /// </summary>
        public static List<GladLinkedFolder> LoadUserLinkFolders(Guid UserGuid)
        {
            List<GladLinkedFolder> lfs = new List<GladLinkedFolder>();
            List<NamedValue> linkedFolders = ClusterSettings.GetUserSettings(UserGuid, "linked_folders");
            if (linkedFolders == null || linkedFolders.Count == 0) return lfs;

            foreach (NamedValue nv in linkedFolders)
            {
                string[] vals = nv.Name.Split('\n');
                if (vals.Length < 2) continue;

                GladLinkedFolder lf = new GladLinkedFolder();
                lf.CloudFolder = vals[0];
                lf.HostId = vals[1];
                lf.HostName = "";
                lf.LocalFolder = nv.Value;
                lf.OwnerId = UserGuid.ToString();
                lf.Type = GladLinkedFolderType.LINKED_FOLDR;
                if (lf.CloudFolder.StartsWith(@"/")) lf.CloudFolder = lf.CloudFolder.Substring(1);
                lfs.Add(lf);
            }

            return lfs;
        }

        /// <summary>
        /// Fills the caller's dictionary, keyed by cloud folder name, with linked entries for
        /// top-level folders only. After one leading '/' is removed, any remaining '/' marks a
        /// subfolder and the entry is skipped: "/Docs" is kept as "Docs" and "/Docs/Sub" is
        /// skipped. Keys already present, whether from the caller or from an earlier entry, are not
        /// overwritten.
        /// </summary>
        public static void LoadUserLinkFolders(Guid UserGuid, Dictionary<string, GladLinkedFolder> lfs)
        {
            List<NamedValue> linkedFolders = ClusterSettings.GetUserSettings(UserGuid, "linked_folders");
            if (linkedFolders == null || linkedFolders.Count == 0) return;

            foreach (NamedValue nv in linkedFolders)
            {
                string[] vals = nv.Name.Split('\n');
                if (vals.Length < 2) continue;
                try
                {
                    GladLinkedFolder lf = new GladLinkedFolder();
                    lf.CloudFolder = vals[0];
                    lf.HostId = vals[1];
                    lf.HostName = "";
                    lf.LocalFolder = nv.Value;
                    lf.OwnerId = UserGuid.ToString();
                    lf.Type = GladLinkedFolderType.LINKED_FOLDR;
                    if (lf.CloudFolder.StartsWith(@"/")) lf.CloudFolder = lf.CloudFolder.Substring(1);
                    if (lf.CloudFolder.Contains(@"/")) continue;
                    if (!lfs.ContainsKey(lf.CloudFolder)) lfs[lf.CloudFolder] = lf;
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Builds an attached entry from the service_storage descriptor stored under exactly
        /// FolderPath. The descriptor's Guid must equal one fixed value, and its HostId must not
        /// equal another fixed value written with or without braces. The host must also be a
        /// registered device. Every other case, including parse errors, returns null.
        /// </summary>
        static GladLinkedFolder GetAttachedFolderEntry(SingleUser su, string FolderPath)
        {
            try
            {
                VelteZoDescriptor storageDescriptor = new VelteZoDescriptor();
                string valSetting = null;
                if (su.IsAdmin)
                {
                    valSetting = ClusterSettings.GetSingleUserSetting(su.DomainId, FolderPath, @"service_storage");
                }
                else
                {
                    valSetting = ClusterSettings.GetSingleUserSetting(su.UserGuid, FolderPath, @"service_storage");
                }

                if (string.IsNullOrEmpty(valSetting)) return null;
                storageDescriptor.fromXml(valSetting);
                if (string.Compare(storageDescriptor.Guid, "5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5", true) != 0) return null;
                if (string.Compare(storageDescriptor.HostId, "{8C1737B4-0778-4594-91CD-C6DD0511C6E5}", true) != 0
                    && string.Compare(storageDescriptor.HostId, "8C1737B4-0778-4594-91CD-C6DD0511C6E5", true) != 0)
                {
                    // HostId in the result comes from the device record, not from the descriptor
                    // text.
                    GladDBDeviceNode gdb_loader = GladDBDevices.GetDevice(storageDescriptor.HostId);
                    if (gdb_loader == null) return null;
                    GladLinkedFolder lf = new GladLinkedFolder();
                    lf.CloudFolder = FolderPath;
                    lf.HostId = gdb_loader.InstanceId;
                    lf.HostName = gdb_loader.HostName;
                    lf.LocalFolder = storageDescriptor.Loc;
                    lf.OwnerId = su.UserGuid.ToString();
                    lf.Type = GladLinkedFolderType.ATTACHED_FOLDER;
                    return lf;
                }
            } catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Finds the raw descriptor XML for FolderPath by scanning all storage entries in the same
        /// domain-or-user scope as GetAttachedFolderEntry. The first entry wins whose setting name
        /// equals the path or whose text contains the path inside a Name element. The second test
        /// is a plain substring search on the raw text, so it depends on the exact markup.
        /// </summary>
        static string GetInplaceStorageCfg(SingleUser su, string FolderPath)
        {
            List<NamedValue> attachSettings = null;
            if (su.IsAdmin)
            {
                attachSettings = ClusterSettings.GetUserSettings(su.DomainId, @"service_storage");                
            }
            else
            {
                attachSettings = ClusterSettings.GetUserSettings(su.UserGuid, @"service_storage");
            }
            if (attachSettings == null || attachSettings.Count == 0) return null;
            string FolderPathTm = "<Name>" + FolderPath + "</Name>";
            foreach (NamedValue nv in attachSettings)
            {
                if (string.Compare(nv.Name, FolderPath) == 0) return nv.Value;
                if (nv.Value.Contains(FolderPathTm)) return nv.Value;
            }
            return null;
        }

        /// <summary>
        /// Builds the entry the same way as GetAttachedFolderEntry, but the descriptor comes from
        /// the name-or-content scan and its Guid is not checked, so any descriptor hosted on a
        /// registered device qualifies.
        /// </summary>
        static GladLinkedFolder GetInplaceAttachedFolderEntry(SingleUser su, string FolderPath)
        {
            try
            {
                VelteZoDescriptor storageDescriptor = new VelteZoDescriptor();
                string valSetting = GetInplaceStorageCfg(su, FolderPath);

                if (string.IsNullOrEmpty(valSetting)) return null;
                storageDescriptor.fromXml(valSetting);
                if (string.Compare(storageDescriptor.HostId, "{8C1737B4-0778-4594-91CD-C6DD0511C6E5}", true) != 0
                    && string.Compare(storageDescriptor.HostId, "8C1737B4-0778-4594-91CD-C6DD0511C6E5", true) != 0)
                {
                    GladDBDeviceNode gdb_loader = GladDBDevices.GetDevice(storageDescriptor.HostId);
                    if (gdb_loader == null) return null;
                    GladLinkedFolder lf = new GladLinkedFolder();
                    lf.CloudFolder = FolderPath;
                    lf.HostId = gdb_loader.InstanceId;
                    lf.HostName = gdb_loader.HostName;
                    lf.LocalFolder = storageDescriptor.Loc;
                    lf.OwnerId = su.UserGuid.ToString();
                    lf.Type = GladLinkedFolderType.ATTACHED_FOLDER;
                    return lf;
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }
    }
}
