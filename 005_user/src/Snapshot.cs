/*
 * Describes one snapshot: id, name, creation time, creator, and storage, directory and file
 * totals, plus display strings filled in memory. DisplayName derives the label shown for the
 * snapshot from SnapshotName.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace user
{
	[DataContractAttribute(Namespace = "")]
	public	class Snapshot
	{

		private string SnapshotIdField = "";

		private string SnapshotNameField = "";

		private System.DateTime createTimeField = System.DateTime.Now;

		private string CreatorIdField = "";

		private long StorageUsedField = 0;

		private long DirCountField = 0;

		private long FileCountField = 0;

		/// <summary>
		/// Reassigns the same empty strings the initializers already set; createTimeField still
		/// holds the construction time.
		/// </summary>
		public Snapshot()
		{
			SnapshotIdField = "";
			SnapshotNameField = "";
		}

		[DataMember]
		public string SnapshotId
		{
			get
			{
				return this.SnapshotIdField;
			}
			set
			{
				this.SnapshotIdField = value;
			}
		}

		[DataMember]
		public string SnapshotName
		{
			get
			{
				return this.SnapshotNameField;
			}
			set
			{
				this.SnapshotNameField = value;
			}
		}

		[DataMember]
		public System.DateTime CreateTime
		{
			get
			{
				return this.createTimeField;
			}
			set
			{
				this.createTimeField = value;
			}
		}

		[DataMember]
		public string CreatorId
		{
			get
			{
				return this.CreatorIdField;
			}
			set
			{
				this.CreatorIdField = value;
			}
		}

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

		/// <summary>
		/// These auto-properties and DisplayName have no DataMember, so they are not serialized.
		/// </summary>
		public String CreateTimeDisplay
		{
			get;
			set;
		}
		public String UpdateDisplayName
		{
			get;
			set;
		}
		public String StorageDisplayName
		{
			get;
			set;
		}
		/// <summary>
		/// A null or empty name gives "Current"; otherwise angle brackets are removed, so
		/// "&lt;v1&gt;" shows as "v1".
		/// </summary>
		public String DisplayName
		{
			get
			{
				if (String.IsNullOrEmpty(SnapshotName))
					return "Current";
				else
					return SnapshotName.Replace("<", "").Replace(">", "");
			}
		}

	}
}
