/*
 * Two data contracts describe a stored file or folder and its earlier versions. GITFileNode
 * carries the identity, snapshot, name, size, times, updater and permission of one entry, plus a
 * list of GITFileVersionNode records. GITFileVersionNode keeps a per-version copy of the same
 * metadata, minus the folder flag, snapshot and name. Both types can be written by the
 * DataContract serializer and by Json.NET. GITFileNode uses short JSON keys, while
 * GITFileVersionNode keeps its property names as keys.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace user {
    /// <summary>
    /// With an empty namespace, the DataContract serializer writes the XML elements of this type
    /// without a namespace URI.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GITFileVersionNode {

        /// <summary>
        /// The string fields start as empty strings rather than null. A node built with a
        /// constructor therefore never reports null text unless a setter assigns it.
        /// </summary>
        private string IDField = "";
        private bool IsDeletedField = false;
        private long SizeField = 0;
        /// <summary>
        /// All three timestamps hold DateTime.Now.Ticks, which are local-time 100-nanosecond ticks
        /// since 0001-01-01. Each is read separately, so two fields of one object can differ by a
        /// tick. A DataContractSerializer creates objects without running constructors or these
        /// initializers, so members missing from its input stay 0 or null.
        /// </summary>
        private long LastModifyField = DateTime.Now.Ticks;
        private long CreateTimeField = DateTime.Now.Ticks;
        private long LastUploadField = DateTime.Now.Ticks;
        private string UpdaterIdField = "";
        private string PermissionField = "";

        public GITFileVersionNode() { }


        /// <summary>
        /// Snapshots a file node into a version record. CreateTime is not copied, so it keeps the
        /// time this version object was built.
        /// </summary>
        public GITFileVersionNode(GITFileNode fn){
        
            // These are value copies of primitives and strings, so later changes to the file node
            // do not alter this record.
            this.IsDeleted = fn.IsDeleted;
            this.Size = fn.Size;
            this.LastModify = fn.LastModify;
            this.LastUpload = fn.LastUpload;
            this.UpdaterId = fn.UpdaterId;
            this.Permission = fn.Permission;
            this.Id = fn.Id;
 
        }



        [DataMember]
        public string Id {
            get { return this.IDField; }
            set { this.IDField = value; }
        }

        [DataMember]
        public bool IsDeleted {
            get { return this.IsDeletedField; }
            set { this.IsDeletedField = value; }
        }

        [DataMember]
        public long Size {
            get { return this.SizeField; }
            set { this.SizeField = value; }
        }
        [DataMember]
        public long LastModify {
            get { return this.LastModifyField; }
            set { this.LastModifyField = value; }
        }

        [DataMember]
        public long CreateTime {
            get { return this.CreateTimeField; }
            set { this.CreateTimeField = value; }
        }

        [DataMember]
        public long LastUpload {
            get { return this.LastUploadField; }
            set { this.LastUploadField = value; }
        }

        [DataMember]
        public string UpdaterId {
            get { return this.UpdaterIdField; }
            set { this.UpdaterIdField = value; }
        }
        [DataMember]
        public string Permission {
            get { return this.PermissionField; }
            set { this.PermissionField = value; }
        }


    }





    /// <summary>
    /// JSON keys here are abbreviated; for example, {"sid":"s1","isf":false,"dn":"a.txt","sz":10}
    /// fills SnapshotId, IsFolder, DisplayName and Size. Id has no JsonProperty, so it keeps the
    /// key "Id".
    /// </summary>
    [DataContract(Namespace = "")]
    public class GITFileNode {

        private string IDField = "";
        private string SnapshotIdField = "";
        private bool IsFolderField = false;
        private bool IsDeletedField = false;
        private string DisplayNameField = "";
        private long SizeField = 0;
        private long LastModifyField = DateTime.Now.Ticks;
        private long CreateTimeField = DateTime.Now.Ticks;
        private long LastUploadField = DateTime.Now.Ticks;
        private string UpdaterIdField = "";
        private string PermissionField = "";
        /// <summary>
        /// The list starts empty, so a freshly constructed node can have versions added without a
        /// null check.
        /// </summary>
        private List<GITFileVersionNode> VersionsField = new List<GITFileVersionNode>();
        /// <summary>
        /// The folder flag comes first, ahead of the id. The timestamps, IsDeleted, UpdaterId and
        /// Permission keep their field defaults.
        /// </summary>
        public GITFileNode(bool aIsFolder, string aId, string aSnapshotId, string aName, long aSize) {
            this.Id = aId;
            this.IsFolder = aIsFolder;
            this.SnapshotId = aSnapshotId;
            this.Size = aSize;
            this.DisplayName = aName;            
        }
        public GITFileNode(){
        }

        [DataMember]
        public string Id {
            get { return this.IDField;}
            set { this.IDField = value;}
        }

        [DataMember]
        [JsonProperty("sid")]
        public string SnapshotId {
            get { return this.SnapshotIdField; }
            set { this.SnapshotIdField = value; }
        }


        [DataMember]
        [JsonProperty("isf")]
        public bool IsFolder {
            get { return this.IsFolderField;}
            set { this.IsFolderField = value;}
        }

        [DataMember]
        [JsonProperty("isd")]
        public bool IsDeleted {
            get { return this.IsDeletedField; }
            set { this.IsDeletedField = value; }
        }

        [DataMember]
        [JsonProperty("dn")]
        public string DisplayName {
            get { return DisplayNameField;}
            set { DisplayNameField = value;}
        }

        [DataMember]
        [JsonProperty("sz")]
        public long Size {
            get { return this.SizeField; }
            set { this.SizeField = value; }
        }
        [DataMember]
        [JsonProperty("lm")]
        public long LastModify {
            get { return this.LastModifyField; }
            set { this.LastModifyField = value; }
        }

        [DataMember]
        [JsonProperty("cm")]
        public long CreateTime {
            get { return this.CreateTimeField; }
            set { this.CreateTimeField = value; }
        }

        [DataMember]
        [JsonProperty("lu")]
        public long LastUpload {
            get { return this.LastUploadField; }
            set { this.LastUploadField = value; }
        }

        [DataMember]
        [JsonProperty("ui")]
        public string UpdaterId {
            get { return this.UpdaterIdField; }
            set { this.UpdaterIdField = value; }
        }
        [DataMember]
        [JsonProperty("pm")]
        public string Permission {
            get { return this.PermissionField; }
            set { this.PermissionField = value; }
        }


        /// <summary>
        /// The getter returns the live list, not a copy, so callers add versions to this node
        /// directly. The setter replaces the list, and null is accepted.
        /// </summary>
        [DataMember]
        [JsonProperty("vs")]
        public List<GITFileVersionNode> Versions {
            get { return this.VersionsField; }
            set { this.VersionsField = value; }
        }


    }
}
