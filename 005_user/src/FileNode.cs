/*
 * Describes one file or folder entry for transfer: identity, timestamps, size, versioning, access
 * bits and many capability and display flags, mostly as data-contract members backed by private
 * fields. Three constructors fill it: a bare one, a folder one that derives the name from a path,
 * and a copy constructor that decodes suffixes of the incoming Key into LastUpdaterGuid, LastOp,
 * Version and EDTTag. FromJson then overwrites single members from a parsed JSON dictionary.
 * CreateTime, LastModifiedTime and UploadVersion are derived from the string timestamps when read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;

namespace user
{
	[DataContractAttribute(Namespace = "")]
	public class FileNode
	{
		/// <summary>
		/// Node kinds stored in Attribute, which starts as ATTR_NORMAL. They are sequential values
		/// rather than bits, so OR-ing two gives another kind: ATTR_MOUNT | ATTR_SHARE equals
		/// ATTR_LOCAL (3).
		/// </summary>
		public const int ATTR_NORMAL = 0;
		public const int ATTR_MOUNT = 1;
		public const int ATTR_SHARE = 2;
		public const int ATTR_LOCAL = 3;
		public const int ATTR_PEERSHAREROOT = 4;
		public const int ATTR_PEERSHARE = 5;
		public const int ATTR_VERSIONED = 6;
		public const int ATTR_ATTACHED = 7;
		public const int ATTR_RECENT = 8;
		public const int ATTR_SEARCH = 9;
		public const int ATTR_CIFS = 10;
		public const int ATTR_LOCALDISK = 11;
		public const int ATTR_AZURE = 12;
		public const int ATTR_S3 = 13;
		public const int ATTR_SHAREPOINT = 14;
		public const int ATTR_DAV = 15;
		public const int ATTR_GOOGLE = 16;
		public const int ATTR_ONE = 17;
		public const int ATTR_OPEN = 18;
		public const int ATTR_S3C = 19;
		public const int ATTR_INPLACEVER = 20;
		public const int ATTR_LINKED_FOLDER = 21;
		public const int ATTR_GIT_FOLDER = 22;
		public const int ATTR_S3WASABI = 23;
		public const int ATTR_FILESVR = 24;
		public const int ATTR_CLOUDFILESVR = 25;
		public const int ATTR_REMOTEFILESVR = 26;

		/// <summary>
		/// Bit flags for AccessControl, each a distinct power of two so they combine with OR; the
		/// field defaults to ACE_READ | ACE_WRITE, which is 3.
		/// </summary>
		public const int ACE_READ = 1;
		public const int ACE_WRITE = 2;
		public const int ACE_HIDEDENIED = 4;
		public const int ACE_HIDDEN = 8;
		public const int ACE_DENYFOLDERCREATION = 16;

		/// <summary>
		/// Serialized order follows Order, with ties such as Key and ViewOnly at 1, or the many
		/// members at 20, broken alphabetically. Members with no Order (Owner, LastDeleteTick,
		/// LastDeleteUserId, SPVendorDataEx) are written first.
		/// </summary>
		[DataMember(Order = 0)]
		public Boolean IsFolder
		{
			set
			{
				IsFolderField = value;
			}
			get
			{
				return IsFolderField;
			}
		}

        [DataMember(Order = 1)]
        public String Key
        {
            set
            {
                KeyField = value;
            }
            get
            {
                return KeyField;
            }
        }

		[DataMember(Order = 2)]
		public String LastModified
		{
			set
			{
				LastModifiedField = value;
			}
			get
			{
				return LastModifiedField;
			}
		}

		[DataMember(Order = 3)]
		public String ETag
		{
			set
			{
				ETagField = value;
			}
			get
			{
				return ETagField;
			}
		}
        
		[DataMember(Order = 4)]
		public long Size
		{
			set
			{
				SizeField = value;
			}
			get
			{
				return SizeField;
			}
		}

		private long versionField = 0;

		[DataMember(Order = 7)]
		public long Version
		{
			set
			{
				versionField = value;
			}
			get
			{
				return versionField;
			}
		}

		/// <summary>
		/// Defaults to 'u'. The copy constructor overwrites it with the character after '@' in a
		/// file key, or with 'm' when that suffix is too short.
		/// </summary>
		private char LastOpField = 'u';

		[DataMember(Order = 8)]
		public char LastOp
		{
			set
			{
				LastOpField = value;
			}
			get
			{
				return LastOpField;
			}
		}

		private bool IsFolderField;

		private int AttributeField = ATTR_NORMAL;

		[DataMember(Order = 10)]
		public int Attribute
		{
			set
			{
				AttributeField = value;
			}
			get
			{
				return AttributeField;
			}
		}

		private string KeyField;

		private string LastModifiedField;

		private string ETagField;

		private long SizeField;

		private string EDTTagField = "";

		[DataMember(Order = 13)]
		public string EDTTag
		{
			set
			{
				EDTTagField = value;
			}
			get
			{
				return EDTTagField;
			}
		}

		private int AccessControlField = (ACE_READ | ACE_WRITE);

		[DataMember(Order = 14)]
		public int AccessControl
		{
			set
			{
				AccessControlField = value;
			}
			get
			{
				return AccessControlField;
			}
		}

		private string _rawkey;

		/// <summary>
		/// It has XmlIgnore and no DataMember, so neither XmlSerializer nor the data contract
		/// writes it; it exists only in memory.
		/// </summary>
		[XmlIgnore]
		public string RawKey
		{
			set
			{
				_rawkey = value;
			}
			get
			{
				return _rawkey;
			}
		}

		/// <summary>
		/// Applies an ACE's read and write permissions to AccessControl, and a null ACE leaves it
		/// untouched. Only bits 1 and 2 change, so the hide and folder-creation bits survive:
		/// AccessControl 11 (READ|WRITE|HIDDEN) with CanWrite false becomes 9.
		/// </summary>
		public void SetACE(ACE AccessControl)
		{
			if (AccessControl == null)
				return;
			SetReadACE(AccessControl.CanRead);
			SetWriteACE(AccessControl.CanWrite);
		}

		void SetReadACE(bool CanRead)
		{
			if (CanRead)
			{
				AccessControlField |= ACE_READ;
			}
			else
			{
				AccessControlField &= ~ACE_READ;
			}
		}

		void SetWriteACE(bool CanWrite)
		{
			if (CanWrite)
			{
				AccessControlField |= ACE_WRITE;
			}
			else
			{
				AccessControlField &= ~ACE_WRITE;
			}
		}

		private string iconCls;

		[DataMember(Order = 5)]
		public string IconClass
		{
			set
			{
				iconCls = value;
			}
			get
			{
				return iconCls;
			}
		}

		private Boolean _ViewOnly = false;

		[DataMember(Order = 1)]
		public Boolean ViewOnly
		{
			set
			{
				_ViewOnly = value;
			}
			get
			{
				return _ViewOnly;
			}
		}

		private string context;

		[DataMember(Order = 6)]
		public string Context
		{
			set
			{
				context = value;
			}
			get
			{
				return context;
			}
		}

		private string OrigKeyField;

		[DataMember(Order = 9)]
		public string OrigKey
		{
			set
			{
				OrigKeyField = value;
			}
			get
			{
				return OrigKeyField;
			}
		}

		private string SPIDField = "";
		[DataMember(Order = 11)]
		public string SPID
		{
			set
			{
				SPIDField = value;
			}
			get
			{
				return SPIDField;
			}
		}

		private string SPVendorDataField = "";
		[DataMember(Order = 12)]
		public string SPVendorData
		{
			set
			{
				SPVendorDataField = value;
			}
			get
			{
				return SPVendorDataField;
			}
        }

		/// <summary>
		/// Computed on each read and not serialized. It parses LastUpload with the current
		/// culture's DateTime rules and returns its ticks, or 0 when LastUpload is null, empty or
		/// unparsable.
		/// </summary>
		public long UploadVersion
		{
			get
			{
				if (String.IsNullOrEmpty(LastUpload))
					return 0;
				else
				{
					try
					{
						return DateTime.Parse(LastUpload).Ticks;
					}
					catch (Exception)
					{
					}
					return 0;
				}
			}
		}

		/// <summary>
		/// Default permission mask that ORs the read, write, delete, list and share flags of
		/// FileItemPermFlag.
		/// </summary>
		private uint perm = FileItemPermFlag.GLAD_PERM_READ | FileItemPermFlag.GLAD_PERM_WRITE | FileItemPermFlag.GLAD_PERM_DELETE | FileItemPermFlag.GLAD_PERM_LIST | FileItemPermFlag.GLAD_PERM_SHARE;

		[DataMember(Order = 15)]
		public uint Perm
		{
			set
			{
				perm = value;
			}
			get
			{
				return perm;
			}
		}

		private long VCount = 0;
		[DataMember (Order=16)]
		public long VersionCount
		{
			set
			{
				VCount = value;
			}
			get
			{
				return VCount;
			}
		}

		/// <summary>
		/// Public field with no DataMember, so it is not part of the data contract; it stays null
		/// until a caller assigns a list.
		/// </summary>
		public List<FileNode> VerList = null;

		/// <summary>
		/// Stays Guid.Empty unless the copy constructor finds a parsable GUID after '^' in the key,
		/// or FromJson supplies one.
		/// </summary>
		private System.Guid _LastUpdaterGuid = System.Guid.Empty;

		[DataMember(Order = 17)]
		public System.Guid LastUpdaterGuid
		{
			set
			{
				_LastUpdaterGuid = value;
			}
			get
			{
				return _LastUpdaterGuid;
			}
		}

		private string _LastUpdateUserName = "";

		[DataMember(Order = 18)]
		public string LastUpdateUserName
		{
			set
			{
				_LastUpdateUserName = value;
			}

			get
			{
				return _LastUpdateUserName;
			}
		}

		private string _ItemVendorData = "";
		[DataMember(Order = 19)]
		public string ItemVendorData
		{
			set
			{
				_ItemVendorData = value;
			}
			get
			{
				return _ItemVendorData;
			}
		}

		private string _Ext = "";
		[DataMember (Order = 19)]
		public string Ext
		{
			set
			{
				_Ext = value;
			}
			get
			{
				return _Ext;
			}
		}

		private Boolean _SupportMove = true;
		[DataMember(Order = 20)]
		public Boolean SupportMove
		{
			set
			{
				_SupportMove = value;
			}
			get
			{
				return _SupportMove;
			}
		}

		private Boolean _LocalOnlyVersion = false;
		[DataMember(Order = 20)]
		public Boolean LocalOnly
		{
			set
			{
				_LocalOnlyVersion = value;
			}
			get
			{
				return _LocalOnlyVersion;
			}
		}

		private long _LastUpdateSec = 0;

		[DataMember(Order = 21)]
		public long LastUpdateSec
		{
			set
			{
				_LastUpdateSec = value;
			}

			get
			{
				return _LastUpdateSec;
			}
		}

		private Boolean _SupportFolderTimeStamp = false;

		[DataMember(Order = 20)]
		public Boolean SupportFolderTimeStamp
		{
			set
			{
				_SupportFolderTimeStamp = value;
			}

			get
			{
				return _SupportFolderTimeStamp;
			}
		}

		private Boolean _InplaceOpen = false;
		[DataMember(Order = 20)]
		public Boolean InplaceOpen
		{
			set
			{
				_InplaceOpen = value;
			}

			get
			{
				return _InplaceOpen;
			}
		}

		private Boolean _SupportPreview = false;
		[DataMember(Order = 20)]
		public Boolean SupportPreview
		{
			set
			{
				_SupportPreview = value;
			}

			get
			{
				return _SupportPreview;
			}
		}
		private Boolean _SupportCut = true;
		[DataMember(Order = 20)]
		public Boolean SupportCut
		{
			set
			{
				_SupportCut = value;
			}

			get
			{
				return _SupportCut;
			}
		}
		private Boolean _HasRealVersion = false;
		[DataMember(Order = 20)]
		public Boolean HasRealVersion
		{
			set
			{
				_HasRealVersion = value;
			}

			get
			{
				return _HasRealVersion;
			}
		}
		/// <summary>
		/// Feeds UploadVersion and CreateTime, which both parse it as a date, so text that
		/// DateTime.Parse rejects counts as no upload time.
		/// </summary>
		private String _LastUpload = "";
		[DataMember(Order = 21)]
		public String LastUpload
		{
			set { this._LastUpload = value; }
			get { return this._LastUpload; }
		}

		private string SPVendorDataFieldEx = "";
		[DataMember]
		public string SPVendorDataEx
		{
			set
			{
                SPVendorDataFieldEx = value;
			}
			get
			{
                return SPVendorDataFieldEx;
			}
		}

		private string _AliasLocation = "";
		[DataMember(Order = 12)]
		public string AliasLocation
		{
			set { this._AliasLocation = value; }
			get { return this._AliasLocation; }

		}

		private Boolean _NTFSCanWrite = true;
		[DataMember(Order = 20)]
		public Boolean NTFSCanWrite
		{
			set { this._NTFSCanWrite = value; }
			get { return this._NTFSCanWrite; }

		}

		private Boolean _faved = false;
		[DataMember(Order = 20)]
		public Boolean Faved
		{
			set { this._faved = value; }
			get { return this._faved; }
		}

		private Boolean _Owner = false;
		[DataMember]
		public Boolean Owner
		{
			set
			{
				_Owner = value;
			}

			get
			{
				return _Owner;
			}
		}

		private string _ResolvedPath = "";
		[DataMember (Order=12)]
		public string ResolvedPath
		{
			set
			{
				_ResolvedPath = value;
			}

			get
			{
				return _ResolvedPath;
			}
		}

		private long _LastDeleteTick = 0;
		[DataMember]
		public long LastDeleteTick
		{
			set
			{
				_LastDeleteTick = value;
			}

			get
			{
				return _LastDeleteTick;
			}
		}

		private string _LastDeleteUserId = null;
		[DataMember]
		public string LastDeleteUserId
		{
			set
			{
				_LastDeleteUserId = value;
			}

			get
			{
				return _LastDeleteUserId;
			}
		}

		/// <summary>
		/// CreateTime is computed on its first read and then cached through createTimeCaled; the
		/// construction-time initializer is replaced at that first read.
		/// </summary>
		private DateTime _createTime = DateTime.Now;
		private Boolean createTimeCaled = false;
		/// <summary>
		/// Returns the later of LastModified and LastUpload, each parsed on its own, so a later
		/// upload time wins over the modified time. A string that fails to parse is skipped, and if
		/// both fail the time of the first read is used. Because the result is cached, later
		/// changes to either string do not affect it.
		/// </summary>
		public DateTime CreateTime
		{
			get
			{
				if (createTimeCaled)
					return _createTime;

				DateTime result = DateTime.Now;

				try
				{
					result = DateTime.Parse(this.LastModified);
				}
				catch (Exception)
				{
				}

				try
				{
					DateTime t1 = DateTime.Parse(this.LastUpload);

					if (t1 > result)
						result = t1;

				}
				catch (Exception)
				{
				}

				_createTime = result;
				createTimeCaled = true;
				return _createTime;
			}
		}

		/// <summary>
		/// Unlike CreateTime this is recomputed on every read, and it falls back to the current
		/// time when LastModified does not parse.
		/// </summary>
		public DateTime LastModifiedTime
		{
			get
			{
				DateTime result;

				try
				{
					result = DateTime.Parse(this.LastModified);
				}
				catch (Exception)
				{
					result = DateTime.Now;
				}
				return result;
			}
		}

		FileSysObjectType _ObjectType = FileSysObjectType.FSOT_HOME_FOLDER;
		/// <summary>
		/// DescTitle through Tier1Only carry no DataMember, so the data contract does not serialize
		/// them.
		/// </summary>
		public string DescTitle
		{
			get;
			set;
		}
		public string NodeId
		{
			get;
			set;
		}
		public string PreviewImgUrl
		{
			get;
			set;
		}

		public string TypeImgUrl
		{
			get;
			set;
		}

		public String DisplayName { get; set; }
		public Boolean Tier1Only { get; set; }

		/// <summary>
		/// Leaves Key, LastModified and ETag null; all other members keep their field initializers.
		/// </summary>
		public FileNode()
		{
			IsFolderField = false;
			KeyField = null;
			LastModifiedField = null;
			ETagField = null;
			SizeField = 0;
			iconCls = "";
		}

		/// <summary>
		/// Builds a folder node whose Key is the last path segment after dropping one trailing
		/// slash: "a/b/c/" becomes "c", and "c" stays "c". A null DirName throws.
		/// </summary>
		public FileNode(String DirName)
		{
			if (DirName.EndsWith("/"))
			{
				DirName = DirName.Substring(0, DirName.Length - 1);
			}

			int idx = DirName.LastIndexOf("/");
			if (idx >= 0)
			{
				DirName = DirName.Substring(idx + 1);
			}

			ETag = "";
			Key = DirName;
			// The "R" format does not convert to UTC by itself, so the time is converted first to
			// keep the GMT label correct.
			DateTime Now = System.DateTime.Now;
			Now = Now.ToUniversalTime();
			LastModified = Now.ToString("R");
			Size = 0;
			IsFolder = true;
		}

		/// <summary>
		/// Copies the core members from Node, keeps the raw Key in OrigKey, then strips encoded
		/// suffixes off Key. Members that are not copied, such as Attribute, AccessControl and
		/// Perm, keep their defaults. Node and Node.Key must be non-null.
		/// </summary>
		public FileNode(FileNode Node)
		{
			IsFolder = Node.IsFolder;
			Key = Node.Key;
			LastModified = Node.LastModified;
			ETag = Node.ETag;
			Context = Node.Context;
			Version = Node.Version;
			Size = Node.Size;
			OrigKey = Node.Key;
			SupportFolderTimeStamp = Node.SupportFolderTimeStamp;
			LastUpload = Node.LastUpload;

			// Text after the last '^' is read as the updater GUID and removed whether or not it
			// parses, so "doc.txt@u#42^<guid>" leaves "doc.txt@u#42".
			int idx = Key.LastIndexOf('^');
			if (idx != -1)
			{
				try
				{
					string GuidString = Key.Substring(idx + 1);
					_LastUpdaterGuid = new Guid(GuidString);
				}
				catch (Exception)
				{
				}
				Key = Key.Substring(0, idx);
			}

			if (IsFolder == false)
			{
				//Make Operation and Version in sync. 
				//User will see operation id to know if the file has changed.
				int Atidx = Key.LastIndexOf("@");
				if (Atidx != -1)
				{
					// The tail from the last '@', '@' included, encodes the operation and version.
					// "@u#42" gives LastOp 'u', removes the tail from Key, and sets Version 42 and
					// EDTTag "42". A tail of just "@" or "@x" is too short, so LastOp becomes 'm'.
					string Att = Key.Substring(Atidx);
					char[] Chrs = Att.ToCharArray();
					if (Chrs.Length > 2)
						LastOp = Chrs[1];
					else
						LastOp = 'm';

					Key = Key.Substring(0, Atidx);
					Atidx = Att.IndexOf('#');
					// With no '#' the constructor returns here, leaving Version and EDTTag at
					// their defaults.
					if (Atidx == -1)
						return;

					Att = Att.Substring(Atidx + 1);
					long hash = 0;

					try
					{
						hash = Int64.Parse(Att);
					}
					catch (Exception)
					{
					}

					// Treats the number as an unsigned 32-bit value and maps it into the signed
					// range by subtracting 2^32, e.g. 4294967295 becomes -1. Unparsable text
					// leaves 0.
					if (hash > Int32.MaxValue)
					{
						hash = hash - 0x100000000;
					}

					Version = hash;

					// EDTTag keeps the raw digits, not the adjusted Version, so "4294967295" stays
					// as that text while Version becomes -1.
					EDTTagField = Att;
				}
			}
		}

        /// <summary>
        /// Copies each recognised key present in a parsed JSON dictionary onto the matching member;
        /// missing keys leave members unchanged and other keys are ignored. A value of the wrong
        /// runtime type makes its cast throw, and the exception is swallowed, so the member keeps
        /// its prior value. A null dictionary throws.
        /// </summary>
        public void FromJson(Dictionary<string, object> JsonObj)
        {
            string key = "IsFolder";
            if (JsonObj.ContainsKey(key)) {
                try {
                    IsFolder = (Boolean)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "Key";
            if (JsonObj.ContainsKey(key)) {
                try {
                    Key = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "LastModified";
            if (JsonObj.ContainsKey(key)) {
                try {
                    LastModified = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "ETag";
            if (JsonObj.ContainsKey(key)) {
                try {
                    ETag = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            // Unboxing needs the exact boxed type, so Size is set only when the parser boxed the
            // number as Int64; a boxed Int32 or Double is skipped without notice.
            key = "Size";
            if (JsonObj.ContainsKey(key)) {
                try {
                    Size = (Int64)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "IconClass";
            if (JsonObj.ContainsKey(key)) {
                try {
                    IconClass = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "Context";
            if (JsonObj.ContainsKey(key)) {
                try {
                    Context = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "Version";
            if (JsonObj.ContainsKey(key)) {
                try {
                    Version = (Int64)JsonObj[key];
                }
                catch (Exception) { }
            }

            // Takes the first character of the string; an empty string throws on index 0 and is
            // skipped.
            key = "LastOp";
            if (JsonObj.ContainsKey(key)) {
                try {
                    LastOp = ((string)(JsonObj[key])).ToCharArray()[0];
                }
                catch (Exception) { }
            }

            key = "OrigKey";
            if (JsonObj.ContainsKey(key)) {
                try {
                    OrigKey = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            // Unboxes as Int64 first and then narrows, so a number the parser boxed as a long is
            // accepted for this int member.
            key = "Attribute";
            if (JsonObj.ContainsKey(key)) {
                try {
                    Attribute = (Int32)(Int64)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "SPID";
            if (JsonObj.ContainsKey(key)) {
                try {
                    SPID = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "SPVendorData";
            if (JsonObj.ContainsKey(key)) {
                try {
                    SPVendorData = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "EDTTag";
            if (JsonObj.ContainsKey(key)) {
                try {
                    EDTTag = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "AccessControl";
            if (JsonObj.ContainsKey(key)) {
                try {
                    AccessControl = (Int32)(Int64)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "Perm";
            if (JsonObj.ContainsKey(key)) {
                try {
                    Perm = (UInt32)(Int64)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "VersionCount";
            if (JsonObj.ContainsKey(key)) {
                try {
                    VersionCount = (Int64)JsonObj[key];
                }
                catch (Exception) { }
            }

            // The GUID arrives as a string and is parsed, and malformed text leaves
            // LastUpdaterGuid unchanged.
            key = "LastUpdaterGuid";
            if (JsonObj.ContainsKey(key)) {
                try {
                    LastUpdaterGuid = new Guid((string)JsonObj[key]);
                }
                catch (Exception) { }
            }

            key = "LastUpdateUserName";
            if (JsonObj.ContainsKey(key)) {
                try {
                    LastUpdateUserName = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "ItemVendorData";
            if (JsonObj.ContainsKey(key)) {
                try {
                    ItemVendorData = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "Ext";
            if (JsonObj.ContainsKey(key)) {
                try {
                    Ext = (string)JsonObj[key];
                }
                catch (Exception) { }
            }

            key = "LastUpdateSec";
            if (JsonObj.ContainsKey(key)) {
                try {
                    LastUpdateSec = (Int64)JsonObj[key];
                }
                catch (Exception) { }
            }
        }
	}
}
