/*
 * Returns a list of Snapshot records plus storage, directory and file totals as a Result-derived
 * contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class EnumSnapshotResult: Result
    {
        /// <summary>
        /// Starts as an empty list, so a fresh result serializes with no snapshots, but the setter
        /// accepts null.
        /// </summary>
        List<Snapshot> snapshots = new List<Snapshot>();
        [DataMember]
        public List<Snapshot> Snapshots
        {
            set { this.snapshots = value; }
            get { return this.snapshots; }
        }

		private long StorageUsedField = 0;

		private long DirCountField = 0;

		private long FileCountField = 0;
		[DataMember]
		public long StorageUsed
		{
			get
			{
				return this.StorageUsedField;
			}
			set
			{
				this.StorageUsedField = value;
			}
		}

		[DataMember]
		public long DirCount
		{
			get
			{
				return this.DirCountField;
			}
			set
			{
				this.DirCountField = value;
			}
		}

		[DataMember]
		public long FileCount
		{
			get
			{
				return this.FileCountField;
			}
			set
			{
				this.FileCountField = value;
			}
		}
    }
}
