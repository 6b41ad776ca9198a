/*
 * Holds one directory listing for a snapshot, stores it as JSON in cloud storage and reads it
 * back. LoadFromCloud takes a lock when the node is not opened read-only. It then builds the
 * storage path from Id and SnapshotId, downloads the text and parses it with FromString, and gives
 * the lock to the returned node. CommitToCloud writes GetString output to the same path, and
 * Dispose releases any held lock. ToDirResult turns the stored entries into the generic FileNode
 * listing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization;

using Newtonsoft.Json;

namespace user
{
    [DataContract(Namespace = "")]
    public class GITDirectoryNode:IDisposable
    {
        /// <summary>
        /// Guid.Empty means no lock is held; LoadFromCloud sets it when it takes a lock, and
        /// Dispose clears it after unlocking so a second Dispose does nothing.
        /// </summary>
        public Guid m_LockId = Guid.Empty;

        /// <summary>
        /// The root node's path is just this id plus the snapshot id, with no ds/ prefix.
        /// </summary>
        public static string m_RootId = "$$root";

        public GITDirectoryNode(string aId, string aSnapshotId)
        {
            this.Id = aId;
            this.SnapshotId = aSnapshotId;
        }
        
        public GITDirectoryNode() { }

        public GITDirectoryNode(string aSnapshotId)
        {
            this.Id = m_RootId;
            this.SnapshotId = aSnapshotId;
        }
        public void Dispose()
        {
            if (!m_LockId.Equals(Guid.Empty))
            {
                GladDBLockMgr.Unlock(m_LockId);
                m_LockId = Guid.Empty;
            }
        }

        private string IDField = "";
        [DataMember]
        public string Id
        {
            get { return this.IDField; }
            set { this.IDField = value; }
        }
        
        private string SnapshotIdField = "";
        [DataMember]
        [Newtonsoft.Json.JsonProperty("sid")]
        public string SnapshotId
        {
            get { return this.SnapshotIdField; }
            set { this.SnapshotIdField = value; }
        }

        private string SnapshotNameField = "";
        [DataMember]
        [Newtonsoft.Json.JsonProperty("sn")]
        public string SnapshotName
        {
            get { return this.SnapshotNameField; }
            set { this.SnapshotNameField = value; }
        }

        /// <summary>
        /// Defaults to local ticks at construction; deserialization overwrites it when the JSON has
        /// ct.
        /// </summary>
        private long createTimeField = System.DateTime.Now.Ticks;
        [DataMember]
        [Newtonsoft.Json.JsonProperty("ct")]
        public long CreateTime
        {
            get { return this.createTimeField; }
            set { this.createTimeField = value; }
        }

        private string CreatorIdField = "";
        [DataMember]
        [Newtonsoft.Json.JsonProperty("cid")]
        public string CreatorId
        {
            get { return this.CreatorIdField; }
            set { this.CreatorIdField = value; }
        }

        private List<GITFileNode> ContentsField = new List<GITFileNode>();
        [DataMember]
        [Newtonsoft.Json.JsonProperty("ns")]
        public List<GITFileNode> Contents
        {
            get { return this.ContentsField; }
            set { this.ContentsField = value; }
        }
        public string GetString()
        {
            // Members equal to their type's default are omitted, so when the text is read back
            // they keep the field initializers shown above.
            string Json = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
            // Long JSON is compressed and marked with GZIP so FromString can tell the two forms
            // apart.
            if (Json.Length > 5000)
            {
                Json = "GZIP" + StringCompressor.ZipToString(Json);
            }
            return Json;
        }

        public static GITDirectoryNode FromString(string s)
        {
            // Removes the four-character marker before unzipping.
            if (s.StartsWith("GZIP")) s = StringCompressor.UnzipFromString(s.Substring(4));
            return JsonConvert.DeserializeObject<GITDirectoryNode>(s);
        }

        public Result CommitToCloud(GITWorker worker)
        {
            // Uses the same path that LoadFromCloud reads, so a node saved here can be loaded
            // again by the same Id and SnapshotId.
            string RealPath = GetRealPath(worker, this.Id, this.SnapshotId);
            return worker.UploadStringFile(RealPath, this.GetString());
        }

        private static string GetRealPath(GITWorker worker, string Id, string SnapshotId)
        {
            string URLPath = "";
            if (Id == GITDirectoryNode.m_RootId)
            {
                URLPath = Id + "." + SnapshotId;
            }
            else
            {
                // Dashes are removed and the rest is split into two halves. For example, Id
                // "ab-cd-ef" gives "abcdef" and the path ds/abc/def/ab-cd-ef.snapshot. With an odd
                // length the second half gets the extra character: "abcde" splits into ab and cde.
                string Temp = Id.Replace("-", "");
                URLPath = "ds/" + Temp.Substring(0, Temp.Length / 2) + "/" + Temp.Substring(Temp.Length / 2) + "/" + Id + "." + SnapshotId;
            }
            return worker.GetRealPathEx(URLPath);
        }

        public static GITDirectoryNode LoadFromCloud(GITWorker worker, string Id, string SnapshotId,bool forRead, ref string Reason,string NameHint)
        {
            // Set to a generic reason first; every failure path below replaces it with a more
            // specific one.
            Reason = FAILED_REASON.FILE_LOAD_ERROR.ToString();
            Guid LockId = Guid.Empty;
            if (!forRead) 
            {
                // The lock is taken before downloading, so the copy that is read is the one held
                // under the lock.
                LockId = GladDBLockMgr.Lock(worker.StorageGuidId, Id, null, "dn_locks", 60, NameHint);
                if (LockId.Equals(Guid.Empty))//lock failed
                {
                    Reason = FAILED_REASON.LOCK_FAILED.ToString();
                    return null;
                }
            }
            string RealPath = GetRealPath(worker, Id, SnapshotId);

            Result r = worker.DownloadStringFile(RealPath);
            if (r == null)
            {
                // Every failure path after locking releases the lock it took. Only on success does
                // the lock pass to the node.
                if (!LockId.Equals(Guid.Empty)) GladDBLockMgr.Unlock(LockId);
                Reason = "Failed to load";
                return null;
            }
            if (!r.Success)
            {
                if (!LockId.Equals(Guid.Empty)) GladDBLockMgr.Unlock(LockId);
                Reason = r.Reason;
                return null;
            }

            try 
            {
                GITDirectoryNode Node=GITDirectoryNode.FromString(r.Context);
                // The node now owns the lock, and the caller must Dispose it to release the lock.
                Node.m_LockId = LockId;
                return Node;
            }
            catch (Exception e)
            {
                Reason = e.Message;
                if (!LockId.Equals(Guid.Empty)) GladDBLockMgr.Unlock(LockId);
                return null;
            }

        }

        public static GITDirectoryNode LoadRootFromCloud(GITWorker worker, string SnapshotId,bool forRead, ref string Reason)
        {
            return GITDirectoryNode.LoadFromCloud(worker, GITDirectoryNode.m_RootId, SnapshotId, forRead, ref Reason,"root");
        }

        public DirResult ToDirResult()
        {
            DirResult dr = new DirResult();
            dr.Success = true;
            dr.Contents = new List<FileNode>();
            foreach (GITFileNode gfn in this.Contents)
            {
                FileNode fn = new FileNode();
                fn.Key = gfn.DisplayName;
                fn.ItemVendorData = gfn.Id;
                fn.IsFolder = gfn.IsFolder;
                fn.Size = gfn.Size;
                // The stored ticks make a DateTime with unspecified kind, which ToUniversalTime
                // treats as local time before the "u" format is applied.
                fn.LastModified = (new DateTime(gfn.LastModify)).ToUniversalTime().ToString("u");
                // Counts the current version plus any older ones, so two entries in Versions give
                // 3.
                fn.VersionCount = 1;//at least one version
                if (gfn.Versions != null)
                    fn.VersionCount = 1 + gfn.Versions.Count;
                dr.Contents.Add(fn);
            }
            return dr;
        }
        private static string GetHash(string s)
        {
            var data = Encoding.UTF8.GetBytes(s);
            var sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            byte[] sha1data = sha1.ComputeHash(data);
            // Returns the SHA-1 digest of the UTF-8 bytes as Base64.
            return Convert.ToBase64String(sha1data);
        }

    }

    /// <summary>
    /// A Result that also carries a directory node through its DirectoryNode data member.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GITDirectoryNodeResult : Result
    {
        private GITDirectoryNode _gfn = null;

        private GITDirectoryNode GITDirectoryNodeField = null;

        [DataMember]
        public GITDirectoryNode DirectoryNode
        {
            get { return this.GITDirectoryNodeField; }
            set { this.GITDirectoryNodeField = value; }
        }
    }

}
