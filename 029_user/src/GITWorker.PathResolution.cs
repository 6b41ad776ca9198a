/*
 * Walks slash-separated paths through the versioned directory tree, starting at the current
 * snapshot's root and loading each child directory node by its entry's id and snapshot id. For
 * writes, each node on the way is locked in the database, and a child still tagged with an older
 * snapshot is copied forward into the current one. Each node is disposed as the walk moves past
 * it, so only the final node is handed back, and the caller must dispose it. ResolveParentPath
 * splits off the leaf name, AlwaysResolveParentPath also creates missing folders recursively, and
 * AddNode adds or replaces an entry while keeping prior file versions.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace user
{
    public partial class GITWorker : VelteZoWorkerInterface5
    {
        /// <summary>
        /// Starts from the root of the current snapshot; for writes the root comes back locked from
        /// GetRootNode, and a failed root load returns its Reason.
        /// </summary>
        private GITDirectoryNodeResult ResolvePath(string path, bool forRead)
        {
            string Reason = null;
            GITDirectoryNodeResult res = new GITDirectoryNodeResult();
            System.Diagnostics.Trace.WriteLine("[GIT][ResolvePath]" + path);
            GITDirectoryNode BeginNode = GetRootNode(forRead, ref Reason);
            if (BeginNode == null)
            {
                res.Reason = Reason;
                return res;
            }

            return ResolvePath(BeginNode, path, forRead);

        }
        /// <summary>
        /// An empty path or "/" returns the starting node itself. Otherwise each '/'-segment is
        /// looked up as a child folder, so "a/b" goes root, then a, then b. Callers pass paths
        /// without a leading slash, since an empty segment would have to match an entry with an
        /// empty name.
        /// </summary>
        private GITDirectoryNodeResult ResolvePath(GITDirectoryNode BeginNode, string path, bool forRead)
        {
            string Reason = null;
            GITDirectoryNodeResult res = new GITDirectoryNodeResult();
            System.Diagnostics.Trace.WriteLine("[GIT][ResolvePath]" + BeginNode.Id + "," + path);

            GITDirectoryNode CurrentNode = BeginNode;
            if (CurrentNode == null)
            {
                res.Reason = Reason;
                return res;
            }

            if (String.IsNullOrEmpty(path) || path == "/")
            {
                res.DirectoryNode = CurrentNode;
                res.Success = true;
                return res;
            }

            string[] Parts = path.Split(new char[] { '/' });
            foreach (string str in Parts)
            {
                System.Diagnostics.Trace.WriteLine("[GIT][ResolvePath]" + BeginNode.Id + "," + path + "," + str);

                // Each parent, the starting node included, is disposed once its child is loaded or
                // the lookup fails, so only the final node stays open for the caller.
                using (CurrentNode)
                {
                    GITDirectoryNode ChildDirectory = GetChildDirectory(CurrentNode, str, ref Reason, forRead);
                    if (ChildDirectory == null)
                    {
                        res.Reason = Reason;
                        return res;
                    }

                    CurrentNode = ChildDirectory;
                }
            }

            System.Diagnostics.Trace.WriteLine("[GIT][ResolvePath][done]" + BeginNode.Id + "," + path);
            res.DirectoryNode = CurrentNode;
            res.Success = true;

            return res;
        }
        /// <summary>
        /// Splits at the last '/': "a/b/c.txt" gives parent "a/b" and Name "c.txt", and "c.txt"
        /// gives the root and "c.txt". path must not be null.
        /// </summary>
        private GITDirectoryNodeResult ResolveParentPath(string path, ref string Name, bool forRead)
        {
            string ParentPath;
            int Idx = path.LastIndexOf('/');
            if (Idx == -1)
            {
                ParentPath = "";
                Name = path;
            }
            else
            {
                ParentPath = path.Substring(0, Idx);
                Name = path.Substring(Idx + 1);
            }

            return ResolvePath(ParentPath, forRead);

        }
        /// <summary>
        /// Same split, but a NOT_FOUND parent is created: the method recurses on the parent path,
        /// adds the missing folder entry, commits and resolves again. Uploading "a/b/f" with
        /// neither folder present recurses down to the root, adds "a", then adds "b" under it, then
        /// resolves "a/b".
        /// </summary>
        private GITDirectoryNodeResult AlwaysResolveParentPath(string path, ref string Name, bool forRead)
        {
            string ParentPath;
            int Idx = path.LastIndexOf('/');
            if (Idx == -1)
            {
                ParentPath = "";
                Name = path;
            }
            else
            {
                ParentPath = path.Substring(0, Idx);
                Name = path.Substring(Idx + 1);
            }

            GITDirectoryNodeResult res =  ResolvePath(ParentPath, forRead);
            // Only NOT_FOUND triggers creation; lock failures and other reasons are returned as
            // they are.
            if (res != null && res.Success == false && res.Reason == FAILED_REASON.NOT_FOUND.ToString())
            { 
                //Create It
                string ParentName = null;

                // The recursion always resolves for write, since its result is edited and
                // committed.
                res = AlwaysResolveParentPath(ParentPath, ref ParentName, false);

                if (res == null || res.Success == false || res.DirectoryNode == null)
                    return res;

                Result CreateRes = null;
                using (res.DirectoryNode)
                {
                    bool Exist = false;

                    foreach (GITFileNode Node in res.DirectoryNode.Contents)
                    {
                        if (string.Compare(Node.DisplayName, ParentName, true) == 0)
                        {
                            Exist = true;
                            break;
                        }
                    }

                    if (Exist == false)
                    {
                        // The new folder entry gets a fresh Guid id and the parent's snapshot id;
                        // its directory node is created on first load by
                        // LoadDirectoryFromFileNode.
                        GITFileNode CN =  new GITFileNode(true, Guid.NewGuid().ToString(), res.DirectoryNode.SnapshotId, ParentName, 0);
                        res.DirectoryNode.Contents.Add(CN);

                        CreateRes = res.DirectoryNode.CommitToCloud(this);
                    }
                    else
                    {
                        // An entry of that name already present counts as success and the final
                        // resolve decides; a file of that name makes it fail with NOT_FOUND,
                        // because only folders are followed.
                        CreateRes = new Result();
                        CreateRes.Success = true;
                    }
                }

                if (CreateRes == null || CreateRes.Success == false)
                {
                    res = new GITDirectoryNodeResult();
                    res.Reason = "Failed to create intermeidate node";
                    if (CreateRes != null)
                        res.Reason = "Failed to create intermeidate node:" + CreateRes.Reason;
                    return res;
                }

                //Reresolve
                return ResolvePath(ParentPath, forRead); 
            }

            return res;

        }
        /// <summary>
        /// Follows folder entries only, matched case-insensitively, and read callers get the node
        /// as stored. For writes, a child still tagged with an older snapshot is copied forward:
        /// file version histories are cleared, and the node is committed under the current snapshot
        /// id. The parent entry is then retagged and committed. The child is committed first, so
        /// the parent is never left pointing at an uncommitted node.
        /// </summary>
        private GITDirectoryNode GetChildDirectory(GITDirectoryNode parent, string Name, ref string Reason, bool forRead)
        {
            if (parent.Contents == null || parent.Contents.Count == 0)
            {
                //Size zero case.
                Reason = FAILED_REASON.NOT_FOUND.ToString();
                return null;
            }

            foreach (GITFileNode GFN in parent.Contents)
            {
                if (GFN.IsFolder == false)
                    continue;

                if (string.Compare(GFN.DisplayName, Name, true) == 0)
                {
                    GITDirectoryNode Dn = LoadDirectoryFromFileNode(GFN, forRead, ref Reason);

                    if (Dn == null || forRead == true)
                        return Dn;

                    if (string.Compare(GFN.SnapshotId, CurrentSnapshotId, true) == 0)
                        return Dn;

                    //Current snap shot
                    foreach (GITFileNode ChildGFN in Dn.Contents)
                    {
                        if (ChildGFN.IsFolder == false)
                            ChildGFN.Versions = new List<GITFileVersionNode>(); //Clear Version HISTROY
                    }

                    Dn.SnapshotId = CurrentSnapshotId;
                    Result OPR = Dn.CommitToCloud(this);
                    if (OPR == null || OPR.Success == false)
                    {
                        Dn.Dispose();
                        return null;
                    }
                     
                    GFN.SnapshotId = CurrentSnapshotId;
                    OPR = parent.CommitToCloud(this);
                    if (OPR == null || OPR.Success == false)
                    {
                        Dn.Dispose();
                        return null;
                    }

                    return Dn;
                }
            }

            Reason = FAILED_REASON.NOT_FOUND.ToString();
            return null;

        }

        /// <summary>
        /// For writes, the child's id is locked in "dn_locks" before loading, and the lock travels
        /// on the node as m_LockId. A missing node is loaded again under the lock, which is taken
        /// at that point even for reads, so two requests cannot both create it; only then is an
        /// empty node committed. Each failure after locking releases the lock.
        /// </summary>
        private GITDirectoryNode LoadDirectoryFromFileNode(GITFileNode gfn, bool forRead, ref string Reason)
        {
            Guid LockId = Guid.Empty;

            if (forRead == false)
            {
                LockId = GladDBLockMgr.Lock(StorageGuidId, gfn.Id, null, "dn_locks", 60, gfn.DisplayName);
                if (LockId.Equals(Guid.Empty))
                {
                    Reason = FAILED_REASON.SHOW_FAILED_DBLOCK.ToString();
                    return null;
                }
            }

            GITDirectoryNode Dn = GITDirectoryNode.LoadFromCloud(this, gfn.Id, gfn.SnapshotId, true, ref Reason, gfn.DisplayName);
            if (Dn != null)
            {
                Dn.m_LockId = LockId;
                return Dn;
            }

            if (Reason != FAILED_REASON.NOT_FOUND.ToString())
            {
                if (!LockId.Equals(Guid.Empty))
                    GladDBLockMgr.Unlock(LockId);

                return null;
            }

            // Did not try databse lock at this point
            if (LockId.Equals(Guid.Empty))
            {
                //Database Lock
                LockId = GladDBLockMgr.Lock(StorageGuidId, gfn.Id, null, "dn_locks", 60, gfn.DisplayName);
                if (LockId.Equals(Guid.Empty))
                {
                    Reason = FAILED_REASON.SHOW_FAILED_DBLOCK.ToString();
                    return null;
                }
            }

            //try double check again, now that we are holding the lock
            Dn = GITDirectoryNode.LoadFromCloud(this, gfn.Id, gfn.SnapshotId, true, ref Reason, gfn.DisplayName);
            if (Dn != null)
            {
                Dn.m_LockId = LockId;
                return Dn;
            }

            if (Reason != FAILED_REASON.NOT_FOUND.ToString())
            {
                if (!LockId.Equals(Guid.Empty))
                    GladDBLockMgr.Unlock(LockId);

                return null;
            }

            Dn = new GITDirectoryNode(gfn.Id, gfn.SnapshotId);
            Result OPR = Dn.CommitToCloud(this);
            if (OPR == null)
            {
                if (!LockId.Equals(Guid.Empty))
                    GladDBLockMgr.Unlock(LockId);
                Reason = "Failed to create new node";
                return null;
            }

            if (OPR.Success == false)
            {
                if (!LockId.Equals(Guid.Empty))
                    GladDBLockMgr.Unlock(LockId);

                Reason = "Failed to create new node:" + OPR.Reason;
                return null;
            }

            Dn.m_LockId = LockId;
            return Dn;

        }

        /// <summary>
        /// Adds or replaces the entry at path in its locked parent. A name already used by a
        /// folder, or a folder added over any existing entry, fails with NS_FOLDER_ALREADY_EXISTS.
        /// An existing file keeps its current state as a version node at the front of Versions
        /// before its id, size and times are replaced and UpdaterId cleared. A new name is added as
        /// an entry with the parent's snapshot id.
        /// </summary>
        private Result AddNode(string path, bool aIsFolder, string aId, long aSize)
        {
            Result Res = new Result();
            string Name = null;

            System.Diagnostics.Debug.WriteLine("[DbLock]++++before ResolveParentPath:" + path);
            GITDirectoryNodeResult Resolved = ResolveParentPath(GetRequestObjectPath(path), ref Name, false);
            System.Diagnostics.Debug.WriteLine("[DbLock]---after ResolveParentPath:" + path + "\n\n\n");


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

            GITDirectoryNode Dn = Resolved.DirectoryNode;

            using (Dn)
            {
                foreach (GITFileNode gfn in Dn.Contents)
                {
                    if (string.Compare(gfn.DisplayName, Name, true) == 0)
                    {
                        if (gfn.IsFolder || aIsFolder)
                        {
                            Res.Reason = FAILED_REASON.NS_FOLDER_ALREADY_EXISTS.ToString();
                            return Res;
                        }

                        if (gfn.Versions == null)
                            gfn.Versions = new List<GITFileVersionNode>();

                        // The version node is built from the entry before its fields are
                        // overwritten below; both branches leave the newest prior version first.
                        GITFileVersionNode GFVN = new GITFileVersionNode(gfn);

                        if (gfn.Versions.Count == 0)
                            gfn.Versions.Add(GFVN);
                        else
                            gfn.Versions.Insert(0, GFVN);

                        gfn.LastModify = DateTime.Now.Ticks;
                        gfn.LastUpload = gfn.LastModify;
                        gfn.UpdaterId = null;
                        gfn.Size = aSize;
                        gfn.Id = aId;

                        return Dn.CommitToCloud(this);
                    }

                }

                GITFileNode gfn2 = new GITFileNode(aIsFolder, aId, Dn.SnapshotId, Name, aSize);
                Dn.Contents.Add(gfn2);
                return Dn.CommitToCloud(this);
            }
        }
    }
}
