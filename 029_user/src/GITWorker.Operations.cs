/*
 * Provides a snapshot-aware, versioned file namespace on top of a plain storage backend. Each
 * directory is a GITDirectoryNode that is loaded from the store, edited through its Contents list
 * and written back with CommitToCloud, while file bytes sit in content objects named
 * "fs/xx/yy/<hash>" under the root given by the x-glad-storeconfig header. Write operations
 * resolve the parent directory under database locks, and raw object I/O goes through the home
 * client's Worker. Snapshots are root objects "$$root.<id>", and the current id is kept in a
 * cluster setting that x-glad-snapshotid can override. Uploads are staged under "us/" and moved
 * into the content store by FinalizeFileUpload, and quota is tracked for the whole storage and for
 * each snapshot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Net;
using System.Security.Principal;

using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace user
{
    public partial class GITWorker : VelteZoWorkerInterface5, VelteZoWorkerInterface4, VelteZoWorkerInterface3, VelteZoWorkerInterface2, VelteZoWorkerInterface, VelteZoWorkerInterface6
    {
        /// <summary>
        /// Static helper that reads no worker state: it only constructs a GladDBLockHolder for the
        /// given owner, object id and tag, so any locking is done inside that type.
        /// </summary>
        public static GladDBLockHolder GrabLock(Guid OwnerGuid, string ObjectId, string Tag)
        {
            return new GladDBLockHolder(OwnerGuid, ObjectId, Tag);
        }

        /// <summary>
        /// Fetches the home client on first use and caches it in m_HomeClient, the same field
        /// HomeClient uses. Each access clears x_glad_altpath and sets RawDelete on the cached
        /// client before returning its Worker, so raw object calls made here see those two settings
        /// whatever an earlier caller left on the shared client.
        /// </summary>
        public VelteZoWorkerInterface Worker
        {
            get
            {
                if (m_HomeClient == null)
                    m_HomeClient = m_Client.GetHomeClient();

                if (m_HomeClient != null)
                    m_HomeClient.x_glad_altpath = null;
                m_HomeClient.RawDelete = true;
                return m_HomeClient.Worker;
            }
        }
        /// <summary>
        /// Shares the m_HomeClient cache with Worker but only clears x_glad_altpath; RawDelete
        /// keeps whatever value Worker last set. Returns null if GetHomeClient yields no client.
        /// </summary>
        public VelteZo.WcfClientLibStorage HomeClient
        {
            get
            {
                if (m_HomeClient == null)
                {
                    m_HomeClient = m_Client.GetHomeClient();
                }

                if (m_HomeClient != null)
                    m_HomeClient.x_glad_altpath = null;
                return m_HomeClient;
            }
        }

        /// <summary>
        /// Asks m_Client for a new home client on every access instead of using m_HomeClient, then
        /// clears its upload cap, upload parameter and alternate path, so the string upload and
        /// download helpers below start from a client without those settings.
        /// </summary>
        public VelteZo.WcfClientLibStorage InternalHomeClient
        {
            get
            {
                VelteZo.WcfClientLibStorage TempClient = m_Client.GetHomeClient();
                if (TempClient != null)
                {
                    TempClient.x_glad_uploadcap = null;
                    TempClient.x_glad_uploadpara = null;
                    TempClient.x_glad_altpath = null;
                }

                return TempClient;
            }
        }
        /// <summary>
        /// Derives the storage root from the request: the x-glad-storeconfig header is parsed as
        /// descriptor XML and its Folder is returned. Every path built by GetRealPath and
        /// GetRealPathEx starts from this value, and a missing header yields null, which those
        /// methods turn into a null path.
        /// </summary>
        public string RootPath
        {
            get
            {
                StorageInfo StorageInfoObject = new StorageInfo();

                string Xml = GetHdr("x-glad-storeconfig");
                if (Xml == null)
                    return null;

                VelteZoDescriptor GSD = new VelteZoDescriptor();
                GSD.fromXml(Xml);

                return GSD.Folder;
            }
        }

        /// <summary>
        /// Takes the second '/'-separated segment of RootPath: for a root of "/abc/def" the split
        /// gives "", "abc", "def" and "abc" is returned. RootPath must be non-null and contain a
        /// '/', or this throws.
        /// </summary>
        public string StorageId
        {
            get {
                string[] Parts = RootPath.Split(new char[] { '/' });
                return Parts[1];
            }
        }
        /// <summary>
        /// Parses StorageId as a Guid, which keys the quota rows, cluster settings and database
        /// locks; new Guid throws FormatException when the segment is not in Guid form.
        /// </summary>
        public Guid StorageGuidId
        {
            get
            {
                return new Guid(StorageId);
            }
        }
        /// <summary>
        /// Set once by the constructor and not refreshed afterwards; GetChildDirectory and
        /// GetVersionList compare node snapshot ids against it, and the per-snapshot quota helpers
        /// use it. CreateSnapshot and RestoreToSnapshot change the stored setting but leave this
        /// property as it was.
        /// </summary>
        public string CurrentSnapshotId { get; set; }

        private VelteZo.WcfClientLibStorage m_Client = null;
        private VelteZo.WcfClientLibStorage m_HomeClient = null;

        /// <summary>
        /// Resolving the snapshot id here reads the x-glad-snapshotid header and the cluster
        /// settings, and on a storage's first use writes new settings, so constructing a worker
        /// already has side effects and needs a valid RootPath.
        /// </summary>
        public GITWorker(VelteZo.WcfClientLibStorage client)
        {
            m_Client = client;
            CurrentSnapshotId = GetCurrentSnapshotId();
        }
        /// <summary>
        /// Reads a value from the application's appSettings; the result is null when the key is
        /// absent.
        /// </summary>
        private string GetTallanorSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }
        /// <summary>
        /// Without a client the value comes from the current HTTP request's headers and is
        /// URL-decoded, which requires HttpContext.Current; with a client, the client's own header
        /// lookup answers.
        /// </summary>
        private string GetHdr(string name)
        {
            if(m_Client == null)
                return System.Web.HttpUtility.UrlDecode(System.Web.HttpContext.Current.Request.Headers[name]);
            return m_Client.GetHdr(name);

        }
        /// <summary>
        /// Joins RootPath with the request object path: root "/s/abc" and default "/a/b" with no
        /// x-glad-altpath give "/s/abc/a/b". An empty object path returns the root itself, and a
        /// missing root returns null.
        /// </summary>
        private string GetRealPath(string DefaultPath)
        {
            
            string RootPatlh = RootPath;
            if (String.IsNullOrEmpty(RootPatlh))
                return null;

            string ObjectPath = GetRequestObjectPath(DefaultPath);
            if (string.IsNullOrEmpty(ObjectPath))
                return RootPatlh;

            return RootPatlh + "/" + ObjectPath;
        }
        /// <summary>
        /// Like GetRealPath but ignores x-glad-altpath and strips nothing: the argument is appended
        /// after a single '/'. Used for internal object names such as "fs/ab/cd/abcd..." content
        /// objects, "us/" staging objects and "$$root." snapshot roots.
        /// </summary>
        public string GetRealPathEx(string DefaultPath)
        {
            string RootPatlh = RootPath;
            if (String.IsNullOrEmpty(RootPatlh))
                return null;            

            return RootPatlh + "/" + DefaultPath;
        }
        /// <summary>
        /// The x-glad-altpath header, when present, replaces the caller's path entirely. One
        /// leading slash is removed: header "/x/y" gives "x/y", no header and "/a" gives "a", and a
        /// null default comes back as null, which ResolveParentPath cannot split.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            string AlternatePath = null;

            AlternatePath = GetHdr("x-glad-altpath");

            if (string.IsNullOrEmpty(AlternatePath) == false)
            {
                if (AlternatePath.StartsWith("/"))
                {
                    AlternatePath = AlternatePath.Substring(1);
                }
                return AlternatePath;

            }
            else
            {
                if(DefaultPath != null && DefaultPath.StartsWith("/"))
                {
                    DefaultPath = DefaultPath.Substring(1);
                }

                return DefaultPath;

            }
        }

        /********************Basic Interface*************/
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            DirResult DirRes = new DirResult();

            // A x-glad-dirfilter of "$$verlist$$" turns the listing into the version history of
            // the single file named by path, built by GetVersionList.
            string Filter = GetHdr("x-glad-dirfilter");
            if(Filter == "$$verlist$$" )
            {           
                return GetVersionList(path);
            }

            // Resolved for read, so no database locks are taken; the using block disposes the node
            // after ToDirResult has built the result.
            GITDirectoryNodeResult Resolved = ResolvePath(GetRequestObjectPath(path), true);

            if (Resolved.Success == false)
            {
                DirRes.Reason = Resolved.Reason;
                return DirRes;
            }

            if (Resolved.DirectoryNode == null)
            {
                DirRes.Reason = "Failed to resolve path";
                return DirRes;
            }

            using (Resolved.DirectoryNode)
            {
                return Resolved.DirectoryNode.ToDirResult();
            }
        
        }
        /// <summary>
        /// Adds a folder entry with a fresh Guid as its id and size 0; the directory node behind it
        /// is created later, on first load, by LoadDirectoryFromFileNode. The directory count in
        /// the storage and snapshot quota rows rises by one only after a successful commit.
        /// </summary>
        public Result MkDir(string path)
        {

            Result Res = AddNode(path, true, Guid.NewGuid().ToString(), 0);

            if (Res != null && Res.Success)
            {
                SetUserQuotaDeltaUsage(0, 0, 1);
            }

            return Res;
            
        }
        /// <summary>
        /// Resolves the parent for write, so it is locked while its entry list is edited. Names
        /// compare case-insensitively, and no match yields NOT_FOUND. Only the entry is detached
        /// from the parent; the folder's own node is not loaded here.
        /// </summary>
        public Result RmDir(string path)
        {
            Result res = new Result();
            string Name = null;
            GITDirectoryNodeResult Resolved = ResolveParentPath(GetRequestObjectPath(path), ref Name, false);

            if (Resolved.Success == false)
            {
                res.Reason = Resolved.Reason;
                return res;
            }
            if (Resolved.DirectoryNode == null)
            {
                res.Reason = "Failed to resolve path";
                return res;
            }

            using (GITDirectoryNode Dn = Resolved.DirectoryNode)
            {
                foreach (GITFileNode gfn in Dn.Contents)
                {
                    if (string.Compare(gfn.DisplayName, Name, true) == 0)
                    {
                        if (gfn.IsFolder)
                        {
                            // Removing inside the foreach works only because the method returns
                            // before the enumerator advances again.
                            Dn.Contents.Remove(gfn);
                            res = Dn.CommitToCloud(this);
                            if (res != null && res.Success)
                            {
                                SetUserQuotaDeltaUsage(0, 0, -1);
                            }
                            return res;
                        }
                        // A file carrying the folder's name is reported as NS_FILE_ALREADY_EXISTS
                        // and left in place.
                        res.Reason = FAILED_REASON.NS_FILE_ALREADY_EXISTS.ToString();
                        return res;
                    }
                }
            }

            res.Reason = FAILED_REASON.NOT_FOUND.ToString();
            return res;

        }
        /// <summary>
        /// Removes the first entry whose name matches case-insensitively, whether file or folder,
        /// and commits the parent. Content objects under "fs/" and the quota counters are left as
        /// they are.
        /// </summary>
        public Result DeleteFile(string path)
        {
            Result res = new Result();
            string Name = null;
            GITDirectoryNodeResult Resolved = ResolveParentPath(GetRequestObjectPath(path), ref Name, false);

            if (Resolved.Success == false)
            {
                res.Reason = Resolved.Reason;
                return res;
            }
            if (Resolved.DirectoryNode == null)
            {
                res.Reason = "Failed to resolve path";
                return res;
            }

            using (GITDirectoryNode Dn = Resolved.DirectoryNode)
            {
                foreach (GITFileNode gfn in Dn.Contents)
                {
                    if (string.Compare(gfn.DisplayName, Name, true) == 0)
                    {
                        // As in RmDir, returning right after Remove keeps the modified list from
                        // being enumerated further.
                        Dn.Contents.Remove(gfn);
                        return Dn.CommitToCloud(this);
                    }
                }
            }

            res.Reason = FAILED_REASON.NOT_FOUND.ToString();
            return res;

        }

        /// <summary>
        /// name is the new leaf name, not a path. Any entry already carrying it blocks the rename,
        /// compared case-insensitively, so renaming "a.txt" to "A.txt" fails with
        /// NS_FILE_ALREADY_EXISTS because the old entry itself matches.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result res = new Result();
            string OldName = null;
            GITDirectoryNodeResult Resolved = ResolveParentPath(GetRequestObjectPath(path), ref OldName, false);

            if (Resolved.Success == false)
            {
                res.Reason = Resolved.Reason;
                return res;
            }

            GITDirectoryNode DirectoryNode = Resolved.DirectoryNode;

            if (DirectoryNode == null)
            {
                res.Reason = "Failed to resolve path";
                return res;
            }

            using (GITDirectoryNode Dn = DirectoryNode)
            {
                foreach (GITFileNode gfn in Dn.Contents)
                {
                    if (string.Compare(gfn.DisplayName, name, true) == 0)
                    {
                        res.Reason = FAILED_REASON.NS_FILE_ALREADY_EXISTS.ToString();
                        return res;
                    }
                }

                // The entry is renamed in place, so its id, version history and times carry over
                // unchanged.
                foreach (GITFileNode gfn in Dn.Contents)
                {
                    if (string.Compare(gfn.DisplayName, OldName, true) == 0)
                    {
                        gfn.DisplayName = name;
                        return Dn.CommitToCloud(this);
                    }
                }
            }

            res.Reason = FAILED_REASON.NOT_FOUND.ToString();
            return res;

        }
        /// <summary>
        /// Works on entries, not content: the source entry object is added to the destination
        /// parent under the new name, and unless copyonly is set the source entry is then removed.
        /// The destination parent is resolved, locked and checked for a clash first. The source
        /// parent is then resolved for read while that lock is held, and the source is removed only
        /// after the destination commit succeeded.
        /// </summary>
        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result res = new Result();
            string SrcName = null;

            string DstName = null;
            GITFileNode Intermeidate = null;
            GITDirectoryNodeResult SrcRes = null;

            // newname is used as given, not passed through GetRequestObjectPath, so x-glad-altpath
            // redirects only the source.
            GITDirectoryNodeResult DstRes = ResolveParentPath(newname, ref DstName, false);
            if (!DstRes.Success || DstRes.DirectoryNode == null)
            {
                res.Reason = "Failed to resolve path:" + DstRes.Reason;
                return res;
            }

            GITDirectoryNode DstDirectoryNode = DstRes.DirectoryNode;
            using (DstDirectoryNode)
            {
                #region check dest
                // A destination entry with the same name, file or folder, fails the move with
                // CANT_CREATE_FILE before the source is looked up.
                foreach (GITFileNode gfn in DstDirectoryNode.Contents)
                {
                    if (string.Compare(gfn.DisplayName, DstName, true) == 0)
                    {
                        System.Diagnostics.Trace.WriteLine("[GIT][Move][destnotav]" + File + "-->" + newname);
                        res.Reason = FAILED_REASON.CANT_CREATE_FILE.ToString();
                        return res;
                    }
                }
                #endregion

                // Read resolution takes no lock on the source parent; its node is used only to
                // find the entry.
                SrcRes = ResolveParentPath(GetRequestObjectPath(File), ref SrcName, true);

                if (!SrcRes.Success || SrcRes.DirectoryNode == null)
                {
                    System.Diagnostics.Trace.WriteLine("[GIT][Move][failedtoresove]" + File + "-->" + newname);
                    res.Reason = "Failed to resolve path:" + SrcRes.Reason;
                    return res;
                }


                GITDirectoryNode SrcDirectoryNode = SrcRes.DirectoryNode;
                using (SrcDirectoryNode)
                {
                    #region found src file
                    foreach (GITFileNode gfn in SrcDirectoryNode.Contents)
                    {
                        if (string.Compare(gfn.DisplayName, SrcName, true) == 0)
                        {
                            Intermeidate = gfn;
                            break;
                        }
                    }

                    if (Intermeidate == null)
                    {
                        System.Diagnostics.Trace.WriteLine("[GIT][Move][not found]" + File + "-->" + newname);
                        res.Reason = FAILED_REASON.NOT_FOUND.ToString();
                        return res;
                    }
                    #endregion
                }

                //Add to dest
                Intermeidate.DisplayName = DstName;
                // The entry object came from the source directory, which is not committed here;
                // the stored source still lists it under the old name until RmDir or DeleteFile
                // reloads and edits it. A copied folder entry keeps its id, so both entries then
                // refer to the same directory node.
                DstDirectoryNode.Contents.Add(Intermeidate);
                res = DstDirectoryNode.CommitToCloud(this);

                // A failed destination commit, or a copy, returns here and leaves the source
                // untouched.
                if ((res == null || res.Success == false) || copyonly == true)
                    return res;
            }

            // Removal matches the source by its leaf name. Folders go through RmDir, which also
            // lowers the directory count, and files go through DeleteFile. Each re-resolves the
            // source parent for write.
            if (Intermeidate.IsFolder)
                return RmDir(File);

            //Remove from service
            return DeleteFile(File);

        }

        /// <summary>
        /// Moves only the direct file entries of Folder into the folder newname; subfolders stay
        /// where they are. Both directories are resolved for write and held at the same time. The
        /// destination is committed and disposed first, and the source entries are removed and
        /// committed only when that succeeded and copyonly is false.
        /// </summary>
        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {

            Result res = new Result();

            // Folder passes through GetRequestObjectPath, while newname is used as given.
            GITDirectoryNodeResult SrcRes = ResolvePath(GetRequestObjectPath(Folder), false);
            if (!SrcRes.Success || SrcRes.DirectoryNode == null)
            {
                res.Reason = "Failed to resolve path:" + SrcRes.Reason;
                return res;
            }

            GITDirectoryNodeResult NewRes = ResolvePath(newname, false);
            if (!NewRes.Success || NewRes.DirectoryNode == null)
            {
                // Each early return disposes whichever node is still open.
                SrcRes.DirectoryNode.Dispose();
                res.Reason = "Failed to resolve path:" + NewRes.Reason;
                return res;
            }

            List<GITFileNode> Intermediate = new List<GITFileNode>();

            GITDirectoryNode SrcDirectoryNode = SrcRes.DirectoryNode;
            foreach (GITFileNode gfn in SrcDirectoryNode.Contents)
            {
                if (gfn.IsFolder)
                {
                    //Ignoring directory
                }
                else
                    Intermediate.Add(gfn);
            }

            GITDirectoryNode NewDirectoryNode = NewRes.DirectoryNode;
            //Add to dest
            foreach (GITFileNode gfn in Intermediate)
            {
                NewDirectoryNode.Contents.Add(gfn);
            }

            res = NewDirectoryNode.CommitToCloud(this);
            NewDirectoryNode.Dispose();
            // On failure or copy the source node is disposed unchanged.
            if (res == null || res.Success == false || copyonly == true)
            {
                SrcDirectoryNode.Dispose();
                return res;
            }

            foreach (GITFileNode gfn in Intermediate)
            {
                SrcDirectoryNode.Contents.Remove(gfn);
            }

            using (SrcDirectoryNode)
                return SrcDirectoryNode.CommitToCloud(this);

        }

        /// <summary>
        /// Read-only lookup of one entry in its parent. Times are stored as ticks without a kind,
        /// so ToUniversalTime treats them as local time before formatting with "u", which gives
        /// "yyyy-MM-dd HH:mm:ssZ".
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo Info = new BasicFileInfo();
            string Name = null;
            GITDirectoryNodeResult Resolved = ResolveParentPath(GetRequestObjectPath(path), ref Name, true);

            if (Resolved.Success == false)
            {
                Info.Reason = Resolved.Reason;
                return Info;
            }
            if (Resolved.DirectoryNode == null)
            {
                Info.Reason = "Failed to resolve path";
                return Info;
            }

            using (GITDirectoryNode Dn = Resolved.DirectoryNode)
            {
                foreach (GITFileNode gfn in Dn.Contents)
                {
                    if (string.Compare(gfn.DisplayName, Name, true) == 0)
                    {
                        Info.Success = true;
                        Info.IsFolder = gfn.IsFolder;
                        Info.FileExist = true;
                        Info.Size = gfn.Size;
                        Info.LastModified = new DateTime(gfn.LastModify).ToUniversalTime().ToString("u");
                        Info.LastUpload = new DateTime(gfn.LastUpload).ToUniversalTime().ToString("u");
                        return Info;
                    }
                }
            }

            Info.Reason = FAILED_REASON.NOT_FOUND.ToString();
            return Info;

        }

        /// <summary>
        /// Folders are entries in their parent like files, so the file method serves both.
        /// </summary>
        public Result SetFolderLastModified(string path, DateTime d)
        {
            return SetLastModified(path, d);
        }
        /// <summary>
        /// Stores d.Ticks as given, so the kind of d is not kept; GetBasicFileInfo later reads the
        /// ticks back as local time.
        /// </summary>
        public Result SetLastModified(string path, DateTime d)
        {
            Result res = new Result();
            string Name = null;
            GITDirectoryNodeResult Resolved = ResolveParentPath(GetRequestObjectPath(path), ref Name, false);

            if (Resolved.Success == false)
            {
                res.Reason = Resolved.Reason;
                return res;
            }
            if (Resolved.DirectoryNode == null)
            {
                res.Reason = "Failed to resolve path";
                return res;
            }

            using (GITDirectoryNode Dn = Resolved.DirectoryNode)
            {
                foreach (GITFileNode gfn in Dn.Contents)
                {
                    if (string.Compare(gfn.DisplayName, Name, true) == 0)
                    {
                        gfn.LastModify = d.Ticks;
                        return Dn.CommitToCloud(this);
                    }
                }
            }

            res.Reason = FAILED_REASON.NOT_FOUND.ToString();
            return res;

        }
        /// <summary>
        /// Records Id on the entry as a string; GetVersionList later parses a non-empty UpdaterId
        /// as a Guid.
        /// </summary>
        public Result SetLastUpdaterId(string path, string Id)
        {
            Result res = new Result();
            string Name = null;
            GITDirectoryNodeResult Resolved = ResolveParentPath(GetRequestObjectPath(path), ref Name, false);

            if (Resolved.Success == false)
            {
                res.Reason = Resolved.Reason;
                return res;
            }
            if (Resolved.DirectoryNode == null)
            {
                res.Reason = "Failed to resolve path";
                return res;
            }

            using (GITDirectoryNode Dn = Resolved.DirectoryNode)
            {
                foreach (GITFileNode gfn in Dn.Contents)
                {
                    if (string.Compare(gfn.DisplayName, Name, true) == 0)
                    {
                        gfn.UpdaterId = Id;
                        return Dn.CommitToCloud(this);
                    }
                }
            }

            res.Reason = FAILED_REASON.NOT_FOUND.ToString();
            return res;

        }

        /// <summary>
        /// Fixed capability flags. LockFile is false, matching the lock methods below, which all
        /// return GIT_NO_LOCKS.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo SPI = new StoragePluginInfo();
            SPI.FileMove = true;
            SPI.Success = true;
            SPI.SetTimeStamp = true;
            SPI.RenameFolder = true;
            SPI.SetFolderTimeStamp = true;
            SPI.LockFile = false;
            SPI.SetLastUpdater = true;
            SPI.RestoreFolder = true;
            SPI.Snapshot = true;

            return SPI;


        }

        /// <summary>
        /// Looks up the entry read-only and opens a download session on its content object. The
        /// entry id is the content hash, split into two two-character folders, so id "abcdef" maps
        /// to "fs/ab/cd/abcdef" under the root. A folder ends the search with NOT_FOUND, and an id
        /// shorter than four characters makes Substring throw.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult Res = new DownloadResult();
            string Name = null;
            GITDirectoryNodeResult Resolved = ResolveParentPath(GetRequestObjectPath(path), ref Name, true);

            if (!Resolved.Success || Resolved.DirectoryNode == null)
            {
                Res.Reason = "Failed to resolve path:" + Resolved.Reason;
                return Res;
            }

            using (GITDirectoryNode Dn = Resolved.DirectoryNode)
            {
                foreach (GITFileNode gfn in Dn.Contents)
                {
                    if (string.Compare(gfn.DisplayName, Name, true) == 0)
                    {
                        if (gfn.IsFolder)
                        {
                            break;
                        }

                        string RealPath = GetRealPathEx("fs/" + gfn.Id.Substring(0, 2) + "/" + gfn.Id.Substring(2, 2) + "/" + gfn.Id);

                        // The session is opened on the raw backend path through Worker, which
                        // clears the alternate path first.
                        return this.Worker.CreateDownloadSession(RealPath);
                    }
                }
            }

            Res.Reason = FAILED_REASON.NOT_FOUND.ToString();
            return Res;
        }

        /// <summary>
        /// Prepares an upload whose work is finished elsewhere: the bytes go to a staging object,
        /// and FinalizeFileUpload later moves them into the content store and records the entry.
        /// AlwaysResolveParentPath creates missing parent folders here, and the parent node is
        /// disposed at once because only its existence matters.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult Res = new UploadResult();
            string Name = null;

            System.Diagnostics.Debug.WriteLine("[DbLock]++++before always:" + path);
            GITDirectoryNodeResult Resolved = AlwaysResolveParentPath(GetRequestObjectPath(path), ref Name, true);
            System.Diagnostics.Debug.WriteLine("[DbLock]----after always:" + path + "\n\n\n");


            if (Resolved.Success == false)
            {
                Res.Reason = Resolved.Reason;
                return Res;
            }
            if (Resolved.DirectoryNode == null)
            {
                Res.Reason = "Failed to resolve path";
                return Res;
            }

            Resolved.DirectoryNode.Dispose();

            // Optional content hash from the client; when it names content already stored, the
            // entry is recorded without waiting for the bytes.
            string FileHash = GetHdr("x-glad-filehash");
            System.Diagnostics.Trace.WriteLine("[GIT][Up]" + path + "," + FileHash);


            // The staging object is "us/" plus AccessTicket.GetSha1Hash of the path argument, not
            // the altpath-adjusted path. GITOrigPath returns that name, which FinalizeFileUpload
            // expects as the first field of x-glad-git.
            string HashFile = AccessTicket.GetSha1Hash(path);
            string IndermediatePath = GetRealPathEx("us/" + HashFile.ToString());

            UploadResult SubUploadResult = this.Worker.UploadFile(IndermediatePath, useragent);
            if (SubUploadResult != null && SubUploadResult.Success)
            {
                SubUploadResult.GITOrigPath = HashFile.ToString();
            }

            
            // FileContentExists runs only after the staging session succeeded; when it returns
            // true the entry is already recorded, and ContentExists reports that to the caller.
            if (SubUploadResult != null && SubUploadResult.Success && FileContentExists(path, FileHash))
            {
                System.Diagnostics.Trace.WriteLine("[GIT][Up]Content exists:" + path + "," + FileHash);
                SubUploadResult.ContentExists = true;
            }

            return SubUploadResult;
        }

        public Result RestoreFolder(string path,  string RestoreTime, bool Recursive)
        {
            return new Result();
        }

        // GIT Implementation
        public Result CreateSnapshot(string SnapshotName)
        { 
            // Freezes the current head as a named snapshot and starts a new head with the same
            // contents. The locked root is committed once under its existing id with name, time
            // and creator set, then again under a new tick-based id with an empty name, and the
            // stored SnapshotId setting is switched to the new id. Quota moves along, so the
            // frozen snapshot keeps the usage and the new head starts at zero.
            Result OPR = new Result();
            string Reason = null;

            System.Diagnostics.Trace.WriteLine("[GIT]:CreateSnapshot:" + SnapshotName);
            GITDirectoryNode NewCurrentHead = GetRootNode(false, ref Reason);
            if(NewCurrentHead == null)
            {
                System.Diagnostics.Trace.WriteLine("[GIT]:CreateSnapshot, failed to get root:" + SnapshotName + "," + Reason);
                OPR.Reason = "Failed to load current root:" + Reason;
                return OPR;
            }

            // Storage-wide usage is read before any commit so it can be copied into the frozen
            // snapshot's own quota row.
            QuotaResult QOpr = QuotaTable.GetUserQuota(StorageGuidId);

            using (NewCurrentHead)
            {
                // Name, time and creator are set before the first commit so the frozen root
                // carries them.
                NewCurrentHead.SnapshotName = SnapshotName;
                NewCurrentHead.CreateTime = DateTime.Now.Ticks;
                NewCurrentHead.CreatorId = GetHdr("x-glad-userid");

                //Should not have the same id, commit
                OPR = NewCurrentHead.CommitToCloud(this);
                if (OPR == null || OPR.Success == false)
                {
                    System.Diagnostics.Trace.WriteLine("[GIT]:CreateSnapshot, failed to commite:" + SnapshotName);
                    return OPR;
                }

                // The storage-wide counters are reset to zero only if copying them into the
                // snapshot's row succeeded; a failed copy leaves them in place.
                if (QOpr != null && QOpr.Success)
                {
                    string SnapId = GetSnapshotQuotaId(NewCurrentHead.SnapshotId);
                    if (!string.IsNullOrEmpty(SnapId))
                    {
                        System.Diagnostics.Trace.WriteLine("[GIT]:CreateSnapshot, set quota:" + QOpr.Used);

                        Result OPR2 = QuotaTable.SetUserQuotaUsage(new Guid(SnapId), QOpr.Used, QOpr.TotalFile, QOpr.TotalDir);
                        if (OPR2 != null && OPR2.Success)
                            QuotaTable.SetUserQuotaUsage(StorageGuidId, 0, 0, 0);
                    }
                }

                // Create New Head
                string UniqueId = DateTime.Now.Ticks.ToString();

                // The same node object becomes the new head: same contents, new id. Child
                // directory nodes still carry the old snapshot id, and GetChildDirectory copies
                // each one forward on its first write under the new head.
                NewCurrentHead.SnapshotId = UniqueId;
                NewCurrentHead.CreateTime = DateTime.Now.Ticks;
                NewCurrentHead.SnapshotName = "";

                OPR = NewCurrentHead.CommitToCloud(this);
                if (OPR == null || OPR.Success == false)
                {
                    System.Diagnostics.Trace.WriteLine("[GIT]:CreateSnapshot, failed to commit 1:" + SnapshotName);
                    return OPR;
                }

                //Set current snapshot the new one , now it is 0 since we created new
                if (QOpr != null && QOpr.Success)
                {
                    // The new head gets its own quota row, which starts at zero.
                    string SnapId2 = GetSnapshotQuotaId(NewCurrentHead.SnapshotId);
                    if (!string.IsNullOrEmpty(SnapId2))
                    {
                        System.Diagnostics.Trace.WriteLine("[GIT]:CreateSnapshot, set curent snap shot quota:" + QOpr.Used);
                        QuotaTable.SetUserQuotaUsage(new Guid(SnapId2), 0, 0, 0);
                    }

                }

                // Success here reflects only the settings write. Later workers read this id, while
                // this worker's CurrentSnapshotId keeps the old value.
                OPR.Success = ClusterSettings.AddOrUpdateUserSetting(new Guid(StorageId), "SnapshotId", UniqueId, "git_settings");

                return OPR;
            }
            
        }

        // GIT implementation
        public EnumSnapshotResult EnumSnapshots()
        {
            // Lists the raw storage root through the backend and treats entries named
            // "$$root.<id>" as snapshot roots. The key must split on '.' into exactly two parts,
            // so "$$root.12" is loaded, while "$$root.1.2" and ordinary files are skipped. Roots
            // that fail to load are skipped without an error.
            EnumSnapshotResult EnumSnapshotResult = new EnumSnapshotResult();
            DirResult Opr = Worker.Dir(RootPath, false, null, null);

            System.Diagnostics.Trace.WriteLine("[GIT]:EnumSnapshots");

            if (Opr == null)
            {
                System.Diagnostics.Trace.WriteLine("[GIT]:EnumSnapshots, null");
                EnumSnapshotResult.Reason = "Failed to enumerate";
                return EnumSnapshotResult;
            }

            if (Opr.Success == false)
            {
                System.Diagnostics.Trace.WriteLine("[GIT]:EnumSnapshots, failed:" + Opr.Reason);
                EnumSnapshotResult.Reason = "Failed to enumerate:" + Opr.Reason;
                return EnumSnapshotResult;
            }

            // When x-glad-uploadpara is set, a snapshot is listed only if that path resolves
            // inside it.
            string VirtualPath = GetHdr("x-glad-uploadpara");

            foreach (FileNode Node in Opr.Contents)
            {
                System.Diagnostics.Trace.WriteLine("[GIT]:EnumSnapshots::" + Node.Key);

                string Reason = "";
                string[] Parts = Node.Key.Split(new char[] { '.' });
                if (Parts.Length != 2)
                    continue;

                if (string.Compare(Parts[0], "$$root") != 0)
                {
                    continue;
                }

                GITDirectoryNode HeadNode = GITDirectoryNode.LoadRootFromCloud(this, Parts[1], true, ref Reason);
                if (HeadNode == null)
                {
                    continue;
                }

                //Checking if such path exist in that context
                if (!String.IsNullOrEmpty(VirtualPath))
                {
                    // Resolution is for read, so it takes no locks, and it walks from this
                    // snapshot's root rather than from the current head.
                    GITDirectoryNodeResult ANodeTest = ResolvePath(HeadNode, VirtualPath, true);

                    //Snapshot does nto eixst in this directory
                    if (ANodeTest == null || ANodeTest.Success == false)
                    {
                        continue;
                    }
                }

                Snapshot Sps = new Snapshot();
                Sps.CreateTime = new DateTime(HeadNode.CreateTime);
                Sps.CreatorId = HeadNode.CreatorId;
                Sps.SnapshotId = HeadNode.SnapshotId;
                Sps.SnapshotName = HeadNode.SnapshotName;

                // Per-snapshot figures come from the snapshot's quota row; GetSnapshotQuota
                // creates the mapping for a snapshot that has none yet.
                QuotaResult Qr = GetSnapshotQuota(Sps.SnapshotId);
                if (Qr != null && Qr.Success)
                {
                    Sps.StorageUsed = Qr.Used;
                    Sps.DirCount = Qr.TotalDir;
                    Sps.FileCount = Qr.TotalFile;
                }
                EnumSnapshotResult.Snapshots.Add(Sps);
            }

            // The totals come from the storage-wide row, which CreateSnapshot resets to zero after
            // copying it to the frozen snapshot.
            QuotaResult Qr2 = QuotaTable.GetUserQuota(StorageGuidId);
            if (Qr2 != null && Qr2.Success)
            {
                EnumSnapshotResult.StorageUsed = Qr2.Used;
                EnumSnapshotResult.DirCount = Qr2.TotalDir;
                EnumSnapshotResult.FileCount = Qr2.TotalFile;
            }

            EnumSnapshotResult.Success = true;

            return EnumSnapshotResult;

        }

        // GIT implementation
        public Result DeleteSnapshot(string SnapshotId)
        {
            // Refuses the current snapshot, compared case-insensitively, with ACCESS_DENIED, and
            // refuses ids that are not a single name segment with INVALID_INPUT_REQUEST. Otherwise
            // it deletes the root object "$$root.<id>" through the backend, and nothing else is
            // removed here. An empty current id ends with INTERNAL_ERROR before any other check.
            Result Res = new Result();

            string currentsnapshotid = GetCurrentSnapshotId();
            if (String.IsNullOrEmpty(currentsnapshotid))
            {
                Res.Reason = FAILED_REASON.INTERNAL_ERROR.ToString();
                return Res;
            }

            if (string.Compare(SnapshotId, currentsnapshotid, true) == 0)
            {
                Res.Reason = FAILED_REASON.ACCESS_DENIED.ToString();
                return Res;
            }

            if (!IsObjectNameSegment(SnapshotId))
            {
                Res.Reason = FAILED_REASON.INVALID_INPUT_REQUEST.ToString();
                return Res;
            }

            string  DelPath = GetRealPathEx("$$root." + SnapshotId);

            return Worker.DeleteFile(DelPath);

        }

        //GIT implementation
        public Result RestoreToSnapshot(string SnapshotId)
        {
            // Makes an older snapshot the head again without losing the present state. The locked
            // current head is recommitted under its own id with a "Head until:" name and a UTC "u"
            // stamp, so it stays listed as a snapshot. The chosen snapshot's root is then
            // committed under a new tick-based id, and the stored SnapshotId switches to it. The
            // chosen snapshot's own root stays in place, and quota rows are not touched here.
            Result Res = new Result();
            string Reason = null;
            if (!IsObjectNameSegment(SnapshotId))
            {
                Res.Reason = FAILED_REASON.INVALID_INPUT_REQUEST.ToString();
                return Res;
            }
            //Load currently opened Git node

            GITDirectoryNode CurrentHead = GetRootNode(false, ref Reason);
            if (CurrentHead == null)
            {
                Res.Reason = "Failed to load current root:" + Reason;
                return Res;
            }



            // The target root is loaded directly rather than through GetRootNode, so no lock is
            // taken on it; a missing snapshot disposes the current head before returning
            // NOT_FOUND.
            GITDirectoryNode RollBackHead = GITDirectoryNode.LoadRootFromCloud(this, SnapshotId, true, ref Reason);
            if (RollBackHead == null)
            {
                CurrentHead.Dispose();
                Res.Reason = FAILED_REASON.NOT_FOUND.ToString();
                return Res;

            }

            using (CurrentHead)
            {
                //rollback current head to previous id
                CurrentHead.SnapshotName = "Head until:" + DateTime.Now.ToUniversalTime().ToString("u");
                CurrentHead.CreateTime = DateTime.Now.Ticks;
                CurrentHead.CreatorId = GetHdr("x-glad-userid");

                //Should not have the same id, commit
                Res = CurrentHead.CommitToCloud(this);
                if (Res == null || Res.Success == false)
                    return Res;

                //current head now is previous snap shot, but
                //we haven't change anything besides creation time

                string NewId = DateTime.Now.Ticks.ToString();

                // Child nodes of the restored root keep their old snapshot ids, so writes under
                // the new head copy them forward through GetChildDirectory.
                RollBackHead.SnapshotId = NewId;
                RollBackHead.SnapshotId = NewId;
                RollBackHead.CreateTime = DateTime.Now.Ticks;
                RollBackHead.SnapshotName = "";

                Res = RollBackHead.CommitToCloud(this);
                if (Res == null || Res.Success == false)
                    return Res;

                Res.Success = ClusterSettings.AddOrUpdateUserSetting(new Guid(StorageId), "SnapshotId", NewId, "git_settings");

                return Res;
            }
            
        }

        /// <summary>
        /// Deduplicates uploads by content hash: if "fs/xx/yy/&lt;hash&gt;" already exists, the
        /// entry at FilePath is added or updated to point at it, with that object's size. The quota
        /// counters are not changed here. An empty hash or one with slashes or ".." returns false,
        /// and a hash shorter than four characters makes Substring throw.
        /// </summary>
        private bool FileContentExists(string FilePath, string FileHash)
        {
            if (string.IsNullOrEmpty(FileHash))
                return false;

            if (!IsObjectNameSegment(FileHash))
                return false;

            string HashedFilePath = GetRealPathEx("fs/" + FileHash.Substring(0, 2) + "/" + FileHash.Substring(2, 2) + "/" + FileHash);

            BasicFileInfo Bf = Worker.GetBasicFileInfo(HashedFilePath);
            if (Bf == null || Bf.FileExist == false)
            {
                System.Diagnostics.Trace.WriteLine("[GIT][Up]File content not exists:" + FilePath + "," + HashedFilePath);
                return false;
            }

            System.Diagnostics.Trace.WriteLine("[GIT][Up]File content exists:" + FilePath + "," + HashedFilePath);

            Result Opr = AddNode(FilePath, false, FileHash, Bf.Size);
            if (Opr != null && Opr.Success)
                return true;

            return false;

        }

        /// <summary>
        /// Completes an upload. x-glad-git carries "&lt;staging name&gt;;&lt;content hash&gt;", so
        /// "s1;9f3e77" gives staging "us/s1" and content "fs/9f/3e/9f3e77", and each field must be
        /// a single name segment. If the content already exists, the staging object is just
        /// deleted; otherwise it is moved into place. In both cases the entry at path is then
        /// recorded with the hash as its id and the content size, and usage and file count grow.
        /// </summary>
        public Result FinalizeFileUpload(string path)
        {
            Result opr = new Result();
            string HeaderContext = GetHdr("x-glad-git");
            System.Diagnostics.Trace.WriteLine("[GIT]:FinalizeFileUpload:" + path);
            if (string.IsNullOrEmpty(HeaderContext))
            {
                System.Diagnostics.Trace.WriteLine("[GIT]:FinalizeFileUpload, null git info:" + path);
                opr.Reason = FAILED_REASON.INVALID_INPUT_REQUEST.ToString();
                return opr;
            }

            string[] Parts = HeaderContext.Split(new char[] { ';' });
            if (Parts.Length != 2 || !IsObjectNameSegment(Parts[0]) || !IsObjectNameSegment(Parts[1]))
            {
                System.Diagnostics.Trace.WriteLine("[GIT]:FinalizeFileUpload, bad git info:" + path + "," + HeaderContext);
                opr.Reason = FAILED_REASON.GIT_FINALIZE_FILE_UPLOAD_FILE.ToString();
                return opr;
            }

            string IndermediatePath = GetRealPathEx("us/" + Parts[0]);

            //No longer need file id, we need Hash to represent file content
            string ContentFile = GetRealPathEx("fs/" + Parts[1].Substring(0, 2) + "/" + Parts[1].Substring(2, 2) + "/" + Parts[1]);

            BasicFileInfo Bf = Worker.GetBasicFileInfo(ContentFile);

            // Identical content already stored means the staged copy is dropped instead of moved.
            if (Bf != null && Bf.FileExist)
            {
                System.Diagnostics.Trace.WriteLine("[GIT]:FinalizeFileUpload, already exists:" + path + "," + ContentFile);
                //Exit first delete indermediate object
                opr = Worker.DeleteFile(IndermediatePath);
            }
            else
            {
                //ContentFile is TargetFilePath, make directory if needed
                opr = Worker.MoveFile(IndermediatePath, ContentFile, false);

                //check destination existance
                Bf = Worker.GetBasicFileInfo(ContentFile);
                // The move's own result is not relied on; whether the content object now exists
                // decides success.
                if (Bf == null || Bf.FileExist == false)
                {
                    //Failed to GIT Commit
                    System.Diagnostics.Trace.WriteLine("[GIT]:FinalizeFileUpload, move failed:" + path + "," + ContentFile);
                    opr.Reason = FAILED_REASON.INTERNAL_ERROR.ToString();
                    return opr;
                }

                // A fresh success result replaces the move result so the check below passes.
                opr = new Result();
                opr.Success = true;
            }

            // Also reached with the delete result from the existing-content branch; a failed
            // delete stops here, before the entry is recorded.
            if (opr == null || opr.Success == false)
            {
                if (opr == null)
                    System.Diagnostics.Trace.WriteLine("[GIT]:FinalizeFileUpload, failed:" + path + "," + ContentFile);
                else
                    System.Diagnostics.Trace.WriteLine("[GIT]:FinalizeFileUpload, failed:" + path + "," + ContentFile + "," + opr.Reason);
                return opr;
            }

            // The entry id is the content hash, which is how CreateDownloadSession later finds the
            // bytes.
            opr = AddNode(path, false, Parts[1], Bf.Size);

            if (opr != null && opr.Success)
            {
                // Usage and file count grow only after the entry was committed.
                SetUserQuotaDeltaUsage(Bf.Size, 1, 0);
            }
            
            return opr;
        }

        
        //GIT Implementation
        //Not supported in GIT when using this commit mechanisim
        //Can only lock node in database it self.
        public Result LockFile(string path)
        {
            // Returns a failed result with GIT_NO_LOCKS; the three lock methods below do the same.
            Result Opr = new Result();
            Opr.Reason = FAILED_REASON.GIT_NO_LOCKS.ToString();
            return Opr;
        }
        public Result RenameFileWithLockId(string user, string pwd, string path, string lockid, string newname)
        {
            Result Opr = new Result();
            Opr.Reason = FAILED_REASON.GIT_NO_LOCKS.ToString();
            return Opr;
        }
        //GIT Implementation
        public Result RefreshFileLock(string lockid)
        {
            Result Opr = new Result();
            Opr.Reason = FAILED_REASON.GIT_NO_LOCKS.ToString();
            return Opr;
        }
        //GIT Implementation
        public Result UnlockFile(string lockid)
        {
            Result Opr = new Result();
            Opr.Reason = FAILED_REASON.GIT_NO_LOCKS.ToString();
            return Opr;
        }


        //GIT Implementation
        private DirResult GetVersionList(string path)
        {
            // Builds the version list for one file. The first entry is the current version, with
            // OrigKey "name@@<id>", and the stored prior versions follow, which AddNode keeps
            // newest first. The head's Version is its LastModify ticks after ToUniversalTime,
            // while a prior version's Version is its raw LastUpload ticks.
            DirResult Opr = new DirResult();
            Opr.Contents = new List<FileNode>();

            string SrcName = null;
            // Read resolution, so no locks are taken on the parent.
            GITDirectoryNodeResult Resolved = ResolveParentPath(GetRequestObjectPath(path), ref SrcName, true);

            if (!Resolved.Success)
            {
                Opr.Reason = Resolved.Reason;
                return Opr;
            }

            if (Resolved.DirectoryNode == null)
            {
                Opr.Reason = "Failed to resolve path";
                return Opr;
            }

            GITDirectoryNode DirectoryNode = Resolved.DirectoryNode;

            //Find Head
            foreach (GITFileNode gfn in DirectoryNode.Contents)
            {
                if (string.Compare(gfn.DisplayName, SrcName, true) == 0)
                {
                    FileNode tn = new FileNode();
                    tn.Key = gfn.DisplayName;
                    tn.OrigKey = gfn.DisplayName + "@@" + gfn.Id;

                    tn.Version = new DateTime(gfn.LastModify).ToUniversalTime().Ticks;
                    tn.LastUpload = new DateTime(gfn.LastUpload).ToUniversalTime().ToString("u");

                    // A non-empty UpdaterId must be in Guid form, since new Guid throws otherwise.
                    if (!string.IsNullOrEmpty(gfn.UpdaterId))
                        tn.LastUpdaterGuid = new Guid(gfn.UpdaterId);

                    tn.Size = gfn.Size;
                    tn.LastModified = new DateTime(gfn.LastModify).ToUniversalTime().ToString("u");

                    // History is listed only when the parent directory belongs to the current
                    // snapshot; an older directory returns just the head entry, and
                    // GetChildDirectory clears file histories when it copies a directory forward.
                    Opr.Contents.Add(tn);
                    Opr.Success = true;

                    //Find child
                    if (String.Compare(DirectoryNode.SnapshotId, CurrentSnapshotId, true) != 0)
                        return Opr;

                    //Could be null or 0 size array
                    if (gfn.Versions != null)
                    {
                        foreach (GITFileVersionNode child in gfn.Versions)
                        {
                            tn = new FileNode();
                            tn.Key = gfn.DisplayName;
                            tn.OrigKey = gfn.DisplayName + "@@" + child.Id;

                            //Override with right value
                            tn.Version = child.LastUpload;
                            tn.LastUpload = new DateTime(child.LastUpload).ToUniversalTime().ToString("u");
                            if (!string.IsNullOrEmpty(child.UpdaterId))
                                tn.LastUpdaterGuid = new Guid(child.UpdaterId);
                            tn.Size = child.Size;
                            tn.LastModified = new DateTime(child.LastModify).ToUniversalTime().ToString("u");

                            Opr.Contents.Add(tn);
                        }
                    }                 

                    return Opr;
                }
            }

            Opr.Reason = FAILED_REASON.NOT_FOUND.ToString();
            return Opr;


        }

        /// <summary>
        /// Maps the snapshot id to its quota-row Guid and reads that row; any exception, such as a
        /// malformed stored Guid, becomes the Reason. Looking up a snapshot with no mapping creates
        /// one as a side effect.
        /// </summary>
        private QuotaResult GetSnapshotQuota(string SnapshotId)
        {
            QuotaResult Info = new QuotaResult();


            try
            {
                string SnapId = GetSnapshotQuotaId(SnapshotId);
                if (string.IsNullOrEmpty(SnapId))
                {
                    Info.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return Info;
                }

                return QuotaTable.GetUserQuota(new Guid(SnapId));
            }
            catch (Exception ex)
            {
                Info.Reason = ex.Message;
            }

            return Info;
        }

        /// <summary>
        /// Returns the Guid string of the quota row for a snapshot, stored in the
        /// "git_snapshot_ettings" category under the snapshot id. The read is tried up to three
        /// times back to back. If it is still empty, a new Guid is minted and stored, and null is
        /// returned only when storing it fails.
        /// </summary>
        private string GetSnapshotQuotaId(string SnapshotId)
        {
            string SnapId = null;
            for (int i = 0; i < 3; i++)
            {
                SnapId = ClusterSettings.GetSingleUserSetting(new Guid(StorageId), SnapshotId, "git_snapshot_ettings");
                if (!string.IsNullOrEmpty(SnapId))
                    break;
            }

            if (string.IsNullOrEmpty(SnapId))
            {
                SnapId = Guid.NewGuid().ToString();
                 if (!ClusterSettings.AddOrUpdateUserSetting(new Guid(StorageId), SnapshotId, SnapId, "git_snapshot_ettings"))
                     SnapId = null;
            }

            return SnapId;
        }

        /// <summary>
        /// Quota row of the snapshot this worker chose at construction.
        /// </summary>
        private string GetSnapshotQuotaId()
        {
            return GetSnapshotQuotaId(CurrentSnapshotId);
        }

        /// <summary>
        /// Writes absolute counters to the storage-wide row and then to the current snapshot's row.
        /// Each write sits in its own try, so a failure in one does not stop the other, and no
        /// exception reaches the caller.
        /// </summary>
        private void SetUserQuotaUsage(long Used, long FileCount, long DirCount)
        {
            try
            {
                QuotaTable.SetUserQuotaUsage(StorageGuidId, Used, FileCount, DirCount);
            }
            catch (Exception) { }

            try 
            {
                string SnapId = GetSnapshotQuotaId();
                if (string.IsNullOrEmpty(SnapId))
                    return;

                QuotaTable.SetUserQuotaUsage(new Guid(SnapId), Used, FileCount, DirCount);
            }
            catch (Exception) { }

        }

        /// <summary>
        /// Delta form of the method above: MkDir passes (0, 0, 1), RmDir (0, 0, -1) and
        /// FinalizeFileUpload (size, 1, 0). Each delta is applied to both the storage-wide and the
        /// current snapshot row, with exceptions swallowed.
        /// </summary>
        private void SetUserQuotaDeltaUsage(long DeltaUsed, long DeltaFileCount, long DeltaDirCount)
        {
            try
            {
                QuotaTable.SetUserQuotaDeltaUsage(StorageGuidId, DeltaUsed, DeltaFileCount, DeltaDirCount);
            }
            catch (Exception) { }

            try
            {
                string SnapId = GetSnapshotQuotaId();
                if (string.IsNullOrEmpty(SnapId))
                    return;

                QuotaTable.SetUserQuotaDeltaUsage(new Guid(SnapId), DeltaUsed, DeltaFileCount, DeltaDirCount);
            }
            catch (Exception) { }

        }
        /// <summary>
        /// Loads the root of the current snapshot. For writes it first takes the database lock on
        /// the root id in "dn_locks", with 60 and tag "root", and the lock id travels on the
        /// returned node as m_LockId. If the root is missing, the lock is taken even for reads and
        /// the load is retried under it, so two requests cannot both create the root; only then is
        /// an empty root created and committed.
        /// </summary>
        private GITDirectoryNode GetRootNode(bool forRead, ref string Reason)
        {

            GITDirectoryNode BeginNode = null;

            string RequestSnap = GetCurrentSnapshotId();
            if (string.IsNullOrEmpty(RequestSnap))
                return null;

            Guid LockId = Guid.Empty;
            if (forRead == false)
            {
                //Lock is require
                LockId = GladDBLockMgr.Lock(StorageGuidId , GITDirectoryNode.m_RootId, null, "dn_locks", 60, "root");
                if (LockId.Equals(Guid.Empty))
                {
                    Reason = FAILED_REASON.SHOW_FAILED_DBLOCK.ToString();
                    return null;
                }

            }

            BeginNode = GITDirectoryNode.LoadRootFromCloud(this, RequestSnap, true, ref Reason);
            if (BeginNode == null)
            {
                // Only NOT_FOUND leads to creation; any other load failure falls through to unlock
                // and return null.
                if (Reason == FAILED_REASON.NOT_FOUND.ToString())
                {
                    if (LockId.Equals(Guid.Empty))
                    {
                        // Read callers reach this point holding no lock and take it here.
                        LockId = GladDBLockMgr.Lock(StorageGuidId, GITDirectoryNode.m_RootId, null, "dn_locks", 60, "root");
                        if (LockId.Equals(Guid.Empty))
                        {
                            Reason = FAILED_REASON.SHOW_FAILED_DBLOCK.ToString();
                            return null;
                        }
                    }


                    BeginNode = GITDirectoryNode.LoadRootFromCloud(this, RequestSnap, true, ref Reason);
                    if (BeginNode == null)
                    {
                        if (Reason == FAILED_REASON.NOT_FOUND.ToString())
                        {
                            //Create new Root
                            BeginNode = new GITDirectoryNode(RequestSnap);
                            Result OPR = BeginNode.CommitToCloud(this);
                            if (OPR != null && OPR.Success)
                            {
                                // A newly created root is returned with the lock held, for reads
                                // as well.
                                BeginNode.m_LockId = LockId;
                                return BeginNode;
                            }
                        }
                    }
                    else
                    {
                        //Locked and got loaded
                        BeginNode.m_LockId = LockId;
                        return BeginNode;
                    }
                }

                // Failure paths past this point release any lock taken above.
                if(LockId.Equals(Guid.Empty) == false)
                    GladDBLockMgr.Unlock(LockId);

                return null;
            }

            // On a plain load the lock id is Guid.Empty for reads.
            BeginNode.m_LockId = LockId;
            return BeginNode;
        }

        /// <summary>
        /// The x-glad-snapshotid header, when set, picks the snapshot for this request; otherwise
        /// the stored SnapshotId setting is used. On a storage's first use a tick-based id is
        /// created, given a quota-row mapping and stored as the current snapshot.
        /// </summary>
        private string GetCurrentSnapshotId()
        {
            string SecretId = GetHdr("x-glad-snapshotid");
            if (!String.IsNullOrEmpty(SecretId))
            {
                return SecretId;
            }

            string SnapShotId = ClusterSettings.GetSingleUserSetting(new Guid(StorageId), "SnapshotId", "git_settings");
            if (string.IsNullOrEmpty(SnapShotId))
            {
                string UniqueId = DateTime.Now.Ticks.ToString();
                // The quota mapping is written before the SnapshotId setting, and neither write's
                // result is checked.
                ClusterSettings.AddOrUpdateUserSetting(new Guid(StorageId), UniqueId, Guid.NewGuid().ToString(), "git_snapshot_ettings");
                ClusterSettings.AddOrUpdateUserSetting(new Guid(StorageId), "SnapshotId", UniqueId, "git_settings");
                return UniqueId;
            }


            return SnapShotId;
       }
        /// <summary>
        /// Writes a string as UTF-8 to Path through an upload session from a fresh internal home
        /// client. The declared size is the byte count, not the character count: "é" is one
        /// character but two bytes. Sessions that point at the local file server are written
        /// directly with UploadFilebyTicket; all others get an HTTP PUT, or a POST when the session
        /// asks for one.
        /// </summary>
        public Result UploadStringFile(string Path, string Content)
        {
            Result Opr = new Result();

            //file stream below
            byte[] strcontent = System.Text.Encoding.UTF8.GetBytes(Content);
            Stream upstream = new MemoryStream(strcontent);
            System.Net.WebResponse res = null;

            System.Diagnostics.Trace.WriteLine("[GIT]UploadStringFile:" + Path + "," + Content.Length);

            try
            {
                VelteZo.WcfClientLibStorage InternalTempClient = this.InternalHomeClient;
                InternalTempClient.x_glad_size = strcontent.Length.ToString();
                UploadResult Ures = InternalTempClient.Storage_CreateUploadSession(Path, "namespace");

                if (Ures == null)
                {
                    Opr.Reason = "NULL upload request";
                    return Opr;
                }

                if (Ures.Success == false)
                {
                    AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetDstStream, failed to get upload session:" + Path + ", " + Ures.Reason);
                    Opr.Reason = Ures.Reason;
                    return Opr;
                }



                using (upstream)
                {

                    // File-server sessions carry their ticket in the URL after "t="; if that
                    // marker is missing, the HTTP path below is used instead.
                    if (Ures.Url != null && -1 != Ures.Url.IndexOf("storage/filesvr.up"))
                    {
                        int ticketpos = Ures.Url.IndexOf("t=");
                        if (ticketpos != -1)
                        {

                            string T = Ures.Url.Substring(ticketpos + 2);
                            FAILED_REASON RvUp = UploadFilebyTicket(T, upstream, strcontent.Length);
                            if (RvUp != FAILED_REASON.SUCCESS)
                            {
                                AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "MigrateStorageData, failed upload file:" + Path + "," + RvUp);
                                Opr.Reason = RvUp.ToString();
                                return Opr;
                            }

                            Opr.Success = true;
                            return Opr;
                        }
                    }


                    string url = "";
                    // A "url" parameter, matched case-insensitively, overrides the session URL;
                    // when there are several, the last one wins.
                    foreach (NamedValue nv in Ures.Para)
                    {
                        if (string.Compare(nv.Name, "url", true) == 0)
                        {
                            url = nv.Value;
                        }
                    }

                    if (String.IsNullOrEmpty(url))
                    {
                        url = Ures.Url;
                    }

                    if (String.IsNullOrEmpty(url))
                    {
                        AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "MigrateStorageData, no upload url:" + Path);
                        Opr.Reason = "No upload url";
                        return Opr;
                    }

                    System.Diagnostics.Trace.WriteLine("[GIT]UploadStringFile:" + Path + "," + url + "," + Ures.Method);

                    HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create(url);
                    req.Timeout = 86400000; //One day in milliseconds
                    req.ContentType = "";
                    // With write buffering off, HttpWebRequest needs ContentLength set before
                    // GetRequestStream, which the code sets a few lines below.
                    req.AllowWriteStreamBuffering = false;
                    req.Method = "PUT";
                    // PUT is the default; only an explicit POST from the session changes it.
                    if (Ures.Method == "POST")
                    {
                        req.Method = Ures.Method;
                    }

                    req.ContentLength = strcontent.Length;

                    if (Ures.Meta != null)
                    {
                        foreach (NamedValue nv in Ures.Meta)
                        {
                            if (String.IsNullOrEmpty(nv.Value) || string.Compare(nv.Value, "null", true) == 0)
                            {
                                //Special case, user request to clear the parameter
                                if (string.Compare(nv.Name, "Content-Type", true) == 0)
                                    req.ContentType = "";
                                else
                                {
                                    // Restricted headers cannot be removed through Headers and
                                    // throw; such failures are ignored.
                                    try
                                    {
                                        req.Headers.Remove(nv.Name);
                                    }
                                    catch (Exception) { }
                                }
                            }
                            else
                            {
                                // Ticket entries go to their client's auth helper. Content-Type
                                // and User-Agent are set through properties because HttpWebRequest
                                // rejects them in Headers, and every other entry becomes a plain
                                // header.
                                if (string.Compare(nv.Name, "SharePointTicket", true) == 0)
                                    SharePointClient.AuthExRequest(req, nv.Value);
                                else if (string.Compare(nv.Name, "SharePointOnlineTicket", true) == 0)
                                    SharePointOnlineClient.AuthExRequest(req, nv.Value);
                                else if (string.Compare(nv.Name, "Content-Type", true) == 0)
                                    req.ContentType = nv.Value;
                                else if (string.Compare(nv.Name, "User-Agent", true) == 0)
                                    req.UserAgent = nv.Value;
                                else
                                    req.Headers[nv.Name] = nv.Value;
                            }
                        }
                    }


                    using (Stream dst = req.GetRequestStream())
                    {
                        // Exactly the declared byte count is copied; a source that ends early
                        // throws.
                        CopyStream(upstream, dst, strcontent.Length);
                    }
                    //Wait till the server replies
                    res = req.GetResponse();
                    // The response body is not read: getting a response without an exception
                    // counts as success, since GetResponse throws WebException for error statuses.
                    if (res != null)
                    {
                        res.Close();
                        res.Dispose();
                        res = null;
                    }

                    Opr.Success = true;
                }
            }
            catch (WebException ex)
            {
                // For HTTP errors the server's response body replaces the message as Reason; if
                // there is no response, the resulting exception is swallowed and the message
                // stays.
                Opr.Reason = ex.Message;

                System.Diagnostics.Trace.WriteLine("[PutUp]Ex:" + ex.Message + "\n" + ex.StackTrace);

                try
                {
                    using (Stream responseStream = ex.Response.GetResponseStream())
                    {
                        using (StreamReader responseStreamReader = new StreamReader(responseStream))
                        {
                            string str = responseStreamReader.ReadToEnd();
                            System.Diagnostics.Trace.WriteLine("[PutUp]Ex:" + ex.Message + "\n" + ex.StackTrace + "\n" + str);
                            Opr.Reason = str;
                        }
                        responseStream.Close();
                    }
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                // Other failures are traced and returned as the exception message.
                AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "MigrateStorageData, failed to uploa file stream:" + Path + "," + ex.Message);
                Opr.Reason = ex.Message;
            }


            return Opr;

        }

        public Result  DownloadStringFile(string Path)
        {
            // Reads a whole object into memory and decodes it as UTF-8 into Context. A size of 0
            // returns an empty string with success. A negative size, such as the -1 an HTTP
            // response reports when it has no Content-Length, fails with "minus size".
            Result Opr = new Result();
            WebResponse wr = null;
            Stream src = null;
            long ssz = 0;

             try
            {
                src = GetOriginalFileStream(Path, ref wr, ref ssz);
                if (src == null)
                {
                    Opr.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return Opr;
                }

                if (ssz == 0)
                {
                    Opr.Context = "";
                    Opr.Success = true;
                    return Opr;
                }

                if (ssz < 0)
                {
                    Opr.Reason = "minus size";
                    return Opr;
                }
                
                // The buffer is sized from the reported length, and the loop reads until the
                // buffer is full or the stream ends.
                byte[] content = new byte[ssz];

                int totalread = 0;

                // The web response, if any, is disposed together with the stream.
                using (wr)
                {
                    using (src)
                    {
                        using (BinaryReader br = new BinaryReader(src))
                        {
                            while (totalread < ssz)
                            {
                                int nread1 = br.Read(content, totalread, (int)(ssz - totalread));
                                if (nread1 <= 0)
                                    break;

                                totalread += nread1;
                            }
                        }
                    }
                }

                Opr.Context = System.Text.Encoding.UTF8.GetString(content);
                Opr.Success = true;

            }
            catch (Exception ex)
            {
                Opr.Reason = ex.Message;
            }
        
        
            return Opr;
        }
        
        /// <summary>
        /// Writes Size bytes from fs to the path named in a file-server ticket, under the ticket's
        /// impersonated identity. The bytes go to a temporary "&lt;path&gt;_$tmp&lt;TickCount&gt;"
        /// file in 1 MiB chunks. That file is then committed by move-or-replace, or by a
        /// rename-with-lock call to the namespace server when the ticket carries a lock token. A
        /// failure that throws, or a failed commit, deletes the temporary file.
        /// </summary>
        public static FAILED_REASON UploadFilebyTicket(string t, Stream fs, long Size)
        {
            bool islink = false;
            if (string.IsNullOrEmpty(t))
            {
                System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : null ticket");
                return FAILED_REASON.INVALID_TICKET;
            }
            // Substitute characters are mapped back before the ticket is parsed.
            t = t.Replace(':', '+').Replace('|', '/').Replace("%7C", "/").Replace("%7c", "/");

            // The file server's upload tickets are one-time ticket ids (FileSysWorker.GetOneTimeTicket), as for downloads.
            string[] tparts = FileSysWorker.GetFileDownloadUploadTicketInfo(t);

            // Fields used: [0] target path, [1] and [2] impersonation credentials, [3] issue time;
            // fields [4] to [6] are optional, with [6] the lock token.
            if (tparts.Length < 4)
            {
                System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : invalid ticket");
                return FAILED_REASON.INVALID_TICKET;
            }

            string awpath = tparts[0];
            // Computed before impersonation so the catch block has a name to delete even if
            // impersonation fails; it is recomputed below from the actual path.
            string awpathtmp = awpath + "_$tmp" + System.Environment.TickCount.ToString();

            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : " + tparts[0] + "," + Size);
            // Parsed outside the try, so a malformed time reaches the caller as an exception. A
            // ticket issued 13 hours ago fails the check below with ACCESS_DENIED.
            DateTime lastdt = DateTime.Parse(tparts[3]);
            TimeSpan sp = DateTime.Now - lastdt;
            if (sp.TotalHours > 12)
            {
                System.Diagnostics.Trace.WriteLine("[UploadFilebyTicket]failed:ticket expired:" + tparts[0]);
                return FAILED_REASON.ACCESS_DENIED;
            }

            Guid LockId = Guid.Empty;

            if (tparts.Length >= 5)
            {
                LockId = new Guid(tparts[4]);
            }

            Guid LockIdFromTicket = Guid.Empty;
            if (tparts.Length >= 6)
            {
                if (tparts[5].StartsWith("^"))
                {
                    islink = true;
                    LockIdFromTicket = new Guid(tparts[5].Substring(1));
                }
                else
                {
                    LockIdFromTicket = new Guid(tparts[5]);
                }
            }

            string LockAuthToken = null;
            //Needed to commit with lock
            if (tparts.Length >= 7)
            {
                LockAuthToken = tparts[6];
            }

            try
            {
                // Impersonation also yields the actual file path, which replaces the ticket path
                // for the temp and target names.
                using (Impersonation imp = new Impersonation(tparts[1], tparts[2], tparts[0]))
                {
                    awpath = imp.m_ActualPath;
                    awpathtmp = awpath + "_$tmp" + System.Environment.TickCount.ToString();

                    System.Diagnostics.Trace.WriteLine("[Impersonation]FileSvr Context-upload:" + WindowsIdentity.GetCurrent().Name + "," + tparts[0]);

                    // The temp file's folder is created first when the path contains a backslash.
                    int SlashIdx = awpathtmp.LastIndexOf('\\');
                    if (SlashIdx != -1)
                    {
                        FileSys.EnsureDirExist(awpathtmp.Substring(0, SlashIdx));
                    }

                    // CreateAlways truncates a leftover temp file of the same name, and the share
                    // flags let other handles read, write or delete it meanwhile.
                    SafeFileHandle Handle = FileSys.CreateFile(FileSys.GetLongFileName(awpathtmp), FileSys.EFileAccess.GenericRead | FileSys.EFileAccess.GenericWrite,
                        FileSys.EFileShare.Read | FileSys.EFileShare.Write | FileSys.EFileShare.Delete,
                        System.IntPtr.Zero, FileSys.ECreationDisposition.CreateAlways, FileSys.EFileAttributes.Normal, System.IntPtr.Zero);

                    if (Handle == null || Handle.IsInvalid)
                    {
                        int aFailCode = Marshal.GetLastWin32Error();
                        System.Diagnostics.Trace.WriteLine("[UploadFilebyTicket]failed to create temp file:" + awpathtmp + ","
                                + aFailCode);

                        // Win32 error 5 is access denied.
                        if (aFailCode == 5)
                            return FAILED_REASON.ACCESS_DENIED;

                        return FAILED_REASON.CANT_CREATE_FILE;
                    }

                    using (FileStream File = new FileStream(Handle, FileAccess.Write))
                    {
                        Stream dst = File;

                        // A 2.5 MiB upload is read as 1 MiB, 1 MiB and 0.5 MiB; a read of zero
                        // before Size is reached throws, and the catch deletes the temp file.
                        long BufSize = 1024 * 1024;
                        byte[] data = new byte[BufSize];

                        long TotalCopied = 0;
                        while (TotalCopied < Size)
                        {
                            long Left = Size - TotalCopied;
                            int read = 0;
                            if (Left > BufSize)
                                Left = BufSize;

                            read = fs.Read(data, 0, (int)Left);
                            if (read <= 0)
                                throw new Exception("Connection lost");

                            dst.Write(data, 0, read);
                            dst.Flush();
                            TotalCopied += read;

                            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : Write:" + tparts[0] + "," + TotalCopied + " of " + Size);
                        }
                        File.Close();
                    }

                    System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : done with av:" + tparts[0]);
                    // The creation time is reset on the finished temp file before it replaces the
                    // target.
                    FileSys.ResetCreateTime(awpathtmp);

                    System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : Commit:" + tparts[0]);
                    // Without a lock token the temp file replaces the target directly. With one,
                    // the namespace server performs the rename using the ticket's credentials,
                    // with the temp path as the new name.
                    if (string.IsNullOrEmpty(LockAuthToken))
                    {
                        System.Diagnostics.Trace.WriteLine("[UploadFilebyTicketWithOffset]Commit, nolock id:" + tparts[0]);
                        if (FileSys.MoveOrReplaceFileEx(awpathtmp, awpath))
                        {
                            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : success" + tparts[0]);
                            return FAILED_REASON.SUCCESS;
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("[UploadFilebyTicketWithOffset]Commit, has lock id:" + tparts[0] + "," + LockAuthToken);
                        //Call using the Manage User Id and Password
                        VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

                        // The namespace server endpoint comes from the load balancer's current
                        // node.
                        client.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
                        Result Opr = client.Storage_RenameFileWithLockId(tparts[1], tparts[2], tparts[0], LockAuthToken, awpathtmp);
                        if (Opr != null && Opr.Success == true)
                        {
                            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : with lock id :success" + tparts[0]);
                            return FAILED_REASON.SUCCESS;
                        }

                        if(Opr == null)
                            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : with lock id :failed:"+ tparts[0]);
                        else
                            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : with lock id :failed:" + tparts[0] + "," + Opr.Reason);
                    
                    }

                    // Reached only when the commit failed: the temp file is deleted, a last error
                    // of 5 maps to ACCESS_DENIED, and anything else falls through to
                    // INTERNAL_ERROR at the end.
                    int aFailCode2 = Marshal.GetLastWin32Error();
                    System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : failed to Commit:" + tparts[0] + "," + aFailCode2);
                    FileSys.DelFile(awpathtmp);

                    System.Diagnostics.Trace.WriteLine("[UploadFilebyTicket]failed to commit:" + awpathtmp + "," + awpath + "," +
                            aFailCode2);
                    if (aFailCode2 == 5)
                        return FAILED_REASON.ACCESS_DENIED;
                }
            }
            catch (Exception Ex)
            {
                // Cleanup runs under a second impersonation so the delete uses the ticket's
                // identity; failures of the cleanup itself are ignored.
                try
                {
                    using (Impersonation imp = new Impersonation(tparts[1], tparts[2], tparts[0]))
                    {
                        FileSys.DelFile(awpathtmp);
                    }
                }
                catch (Exception) { }

                System.Diagnostics.Trace.WriteLine("[UploadFilebyTicket]FileSvr Context-upload:" + WindowsIdentity.GetCurrent().Name + "," + tparts[0] + "," + Ex.Message);

                // An exception message containing "Virus detected" is reported as FILE_BLOCKED_AV.
                if (Ex.Message.Contains("Virus detected"))
                    return FAILED_REASON.FILE_BLOCKED_AV;

                return FAILED_REASON.INTERNAL_ERROR;
            }


            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : unkown" + tparts[0]);
            return FAILED_REASON.INTERNAL_ERROR;
        }

        /// <summary>
        /// True only for a non-empty single name segment: no '/' or '\\' and no "..". "abc" passes,
        /// while "a/b" and "x..y" fail, so header values stay one segment under the "us/", "fs/" or
        /// "$$root." prefix they are joined to.
        /// </summary>
        private static bool IsObjectNameSegment(string Name)
        {
            return !string.IsNullOrEmpty(Name)
                && Name.IndexOfAny(new char[] { '/', '\\' }) == -1
                && !Name.Contains("..");
        }

        /// <summary>
        /// Writes to the trace only, tagged with the audit type.
        /// </summary>
        private void AddProcessAudit(SeedDataAuditType type, string trace)
        {
            System.Diagnostics.Trace.WriteLine("[GIT]["+type+"]" + trace);
        }
        /// <summary>
        /// Opens a read stream for Uri through a download session from a fresh internal home client
        /// and reports the size through FileSize. File-server sessions are read straight from disk
        /// under impersonation; others are fetched with HTTP GET, and webRes is handed back so the
        /// caller can dispose it with the stream. Every failure returns null, and exceptions are
        /// traced.
        /// </summary>
        private Stream GetOriginalFileStream(string Uri, ref WebResponse webRes, ref long FileSize)
        {
            Stream OriginalStream = null;
            HttpWebRequest Wr = null;
            webRes = null;
            FileSize = 0;
            try
            {
                DownloadResult Res = InternalHomeClient.Storage_CreateDownloadSession(Uri);
                if (Res == null)
                {
                    AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetOriginalFileStream, failed to get download session:" + Uri);
                    return null;
                }

                if (Res.Success == false )
                {
                    AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetOriginalFileStream, failed to get download session:" + Uri + ", " + Res.Reason);
                    return null;
                }

                if (-1 != Res.Url.IndexOf("storage/filesvr.dn"))
                {
                    int pos = Res.Url.IndexOf("?t=");
                    if (pos == -1)
                    {
                        AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetOriginalFileStream, downloading file:" + Uri + ", exception: missing ticket");
                        return null;
                    }

                    // The ticket is the text after "?t=" up to the first '&', with substitute
                    // characters mapped back as in UploadFilebyTicket.
                    string k = Res.Url.Substring(pos + 3);

                    string[] KeyParts = k.Split(new char[] { '&' });
                    k = KeyParts[0];
                    k = k.Replace(':', '+').Replace('|', '/').Replace("%7C", "/").Replace("%7c", "/");

                    string[] tparts = FileSysWorker.GetFileDownloadUploadTicketInfo(k);
                    if (tparts.Length < 4)
                    {
                        AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetOriginalFileStream, downloading file:" + Uri + ", exception: bad ticket");
                        return null;
                    }

                    FileSysWorker.VerifyDownloadTicket(tparts);

                    string awpath = tparts[0];
                    DateTime lastdt = DateTime.Parse(tparts[3]);
                    TimeSpan sp = DateTime.Now - lastdt;
                    // Download tickets expire after 4 hours here, against 12 hours for uploads.
                    if (sp.TotalHours > 4)
                    {
                        AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetOriginalFileStream, downloading file:" + Uri + ", ticket expired");
                        return null;
                    }


                    // The stream is returned from inside the using block, so impersonation ends on
                    // return while the stream stays open; webRes stays null on this path.
                    using (Impersonation imp = new Impersonation(tparts[1], tparts[2], tparts[0]))
                    {
                        // Existence and size come from the file info before the stream is opened.
                        BasicFileInfo Info = FileSys.GetFileInfo(imp.m_ActualPath);
                        if (Info == null || Info.FileExist == false)
                        {
                            AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetOriginalFileStream, downloading file:" + Uri + ", Download:file doesnt exist:" + tparts[1] + "," + tparts[0]);
                            return null; ;
                        }

                        FileSize = Info.Size;
                        FileStream fs = FileSys.OpenReadStream(imp.m_ActualPath);
                        if (fs == null)
                        {
                            int aFailCode = Marshal.GetLastWin32Error();
                            AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetOriginalFileStream, downloading file:" + Uri +
                                "Download:file open failed:" + tparts[1] + "," + tparts[0] + "," + aFailCode);
                            return null;
                        }

                        return fs;
                    }
                }

                Wr = (HttpWebRequest)System.Net.WebRequest.Create(Res.Url);
                Wr.Method = "GET";
                Wr.AllowReadStreamBuffering = false;

                if (Res.Meta != null)
                {
                    foreach (NamedValue nv in Res.Meta)
                    {
                        // Empty-valued meta entries are skipped here, while the upload path uses
                        // them to remove headers.
                        if (!String.IsNullOrEmpty(nv.Value))
                        {
                            if (string.Compare(nv.Name, "SharePointTicket", true) == 0)
                            {
                                SharePointClient.AuthExRequest(Wr, nv.Value);
                            }
                            else if (string.Compare(nv.Name, "SharePointOnlineTicket", true) == 0)
                            {
                                SharePointOnlineClient.AuthExRequest(Wr, nv.Value);
                            }
                            else
                                Wr.Headers.Add(nv.Name, nv.Value);
                        }
                    }
                }

                webRes = Wr.GetResponse();
                // GetResponse already throws for error statuses; this check also rejects success
                // codes other than 200, such as 204.
                if (((HttpWebResponse)webRes).StatusCode != HttpStatusCode.OK)
                {
                    AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetOriginalFileStream, bad status code:"+ Uri + ", " + ((HttpWebResponse)webRes).StatusCode);

                    webRes.Close();
                    webRes.Dispose();
                    webRes = null;
                    return null;
                }


                // ContentLength is -1 when the server sends none, which DownloadStringFile
                // rejects.
                FileSize = webRes.ContentLength;
                OriginalStream = webRes.GetResponseStream();
            }
            catch (Exception ex)
            {
                AddProcessAudit(SeedDataAuditType.STORAGE_MIGRATION, "GetOriginalFileStream, excep:" + Uri + ", " + ex.Message);
            }

            return OriginalStream;
        }

        /// <summary>
        /// Copies exactly TotalSize bytes in reads of at most 128 KiB, writing whatever each read
        /// returns: 300 KiB goes as 128, 128 and 44 KiB when every read is full. A read of zero
        /// before the total is reached throws, and a TotalSize of 0 copies nothing.
        /// </summary>
        public static void CopyStream(Stream Src, Stream Dst, long TotalSize)
        {
            int bufferSize = 128 * 1024;

            byte[] buffer = new byte[bufferSize];

            long LeftToRead = TotalSize;

            while (TotalSize != 0)
            {
                long BufferToRead = TotalSize;
                if (BufferToRead > bufferSize)
                    BufferToRead = bufferSize;

                int nread = Src.Read(buffer, 0, (int)BufferToRead);

                //number of bytes read may be less than requested
                if (nread == 0)
                {
                    throw new Exception("Connection lost");
                }

                Dst.Write(buffer, 0, nread);

                TotalSize -= nread;

            }

        }
    }
}
