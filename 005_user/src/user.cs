/*
 * Data-contract types exchanged with a file and user service: file version entries, user records,
 * app and service descriptors, and results for enumeration, query and upload calls. Result
 * subclasses that parse input call the base FromJson or FromXML first and then read their own
 * keys, so shared fields are filled before the specific ones. FileVersionNode is built in one of
 * two ways. It either keeps the last segment of a directory path, or unpacks the '^', '@' and '#'
 * suffixes of a FileNode key into update uid, last operation and version. SingleUser reads itself
 * field by field from a JSON dictionary or an XML element, and adds string helpers for HTML
 * templates.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.Serialization;

namespace user
{
	/// <summary>
	/// File version entry. Members are written in Order value, and DataContractSerializer writes
	/// members that share an Order alphabetically. Members with no Order, here LastDeleteTick and
	/// LastDeleteUserId, come ahead of all ordered ones. Properties without DataMember, such as
	/// OrigLastWriteTime, VersionNote and RawKey, are not part of the contract.
	/// </summary>
	[DataContract(Namespace = "")]
	public class FileVersionNode
	{
		/// <summary>
		/// Each constructor sets Key, LastModified, ETag and Size. The context field is set only
		/// when copying from a FileNode.
		/// </summary>
		private string KeyField;
		private string LastModifiedField;
		private string ETagField;
		private long SizeField;
		private string context;

		[DataMember(Order = 0)]
		public string Key
		{
			get { return KeyField; }
			set { KeyField = value; }
		}
		[DataMember(Order = 1)]
		public string LastModified
		{
			get { return LastModifiedField; }
			set { LastModifiedField = value; }
		}
        /// <summary>
        /// Shares Order 1 with LastModified, so the tie breaks alphabetically and LastModified is
        /// written first. Its backing field, declared further down, starts as an empty string, and
        /// no constructor here sets it.
        /// </summary>
        [DataMember(Order = 1)]
        public string VersionModifyTime
        {
            get { return VersionModifyTimeField; }
            set { VersionModifyTimeField = value; }
        }

		[DataMember(Order = 2)]
		public string ETag
		{
			get { return ETagField; }
			set { ETagField = value; }
		}

		[DataMember(Order = 3)]
		public long Size
		{
			get { return SizeField; }
			set { SizeField = value; }
		}
		[DataMember(Order = 4)]
		public string Context
		{
			get { return context; }
			set { context = value; }
		}
		/// <summary>
		/// Starts at 0, which the directory-path constructor keeps. The FileNode constructor copies
		/// Node.Version and replaces it only when the key holds a '#' number.
		/// </summary>
		private long versionField = 0;

		[DataMember(Order = 5)]
		public long Version
		{
			get { return versionField; }
			set { versionField = value; }
		}

		/// <summary>
		/// Defaults to 'u'. The FileNode constructor overwrites it only when the key contains '@'.
		/// It takes the character after '@' if that suffix has at least three characters, and 'm'
		/// otherwise.
		/// </summary>
		private char LastOpField = 'u';

		[DataMember(Order = 6)]
		public char LastOp
		{
			get { return LastOpField; }
			set { LastOpField = value; }
		}

		/// <summary>
		/// The FileNode constructor sets this to the node's full key, suffixes included, before Key
		/// is cut down, so the unparsed form stays available.
		/// </summary>
		private string OrigKeyField;
		[DataMember(Order = 7)]
		public string OrigKey
		{
			get { return OrigKeyField; }
			set { OrigKeyField = value; }
		}
        /// <summary>
        /// Holds the digits after '#' exactly as they appeared in the key, before any shift applied
        /// to Version. Stays empty when there is no '#'.
        /// </summary>
        private string EDTTagField = "";
		[DataMember(Order = 8)]
		public string EDTTag
		{
			get { return EDTTagField; }
			set { EDTTagField = value; }
		}


		/// <summary>
		/// Receives the text after the last '^' of a FileNode key. Stays empty when the key has no
		/// '^'.
		/// </summary>
		private string UpdateUidField = "";
		[DataMember(Order = 9)]
		public string UpdateUid
		{
			get { return UpdateUidField; }
			set { UpdateUidField = value; }
		}
		private string UpdateDisplayNameField = "";

		[DataMember(Order = 10)]
		public string UpdateDisplayName
		{
			get { return UpdateDisplayNameField; }
			set { UpdateDisplayNameField = value; }
		}

        private string VersionModifyTimeField = "";
		private string _rawkey;
		/// <summary>
		/// XmlIgnore affects only XmlSerializer. Because this property has no DataMember attribute,
		/// DataContractSerializer leaves it out as well. No constructor here sets it.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public string RawKey { get { return _rawkey; } set { _rawkey = value; } }
		
		/// <summary>
		/// Leaves Key, LastModified and ETag null and Size 0. The other fields keep their
		/// initializers, for example LastOp 'u', Version 0 and EDTTag empty.
		/// </summary>
		public FileVersionNode()
		{
			KeyField = null;
			LastModifiedField = null;
			ETagField = null;
			SizeField = 0;
		}
		/// <summary>
		/// Builds an entry for a directory from its path by dropping one trailing '/' and keeping
		/// only the text after the last '/'. For "a/b/photos/" this gives "a/b/photos" and then Key
		/// "photos". A bare "/" gives an empty Key, and a null path throws at EndsWith.
		/// </summary>
		public FileVersionNode(string DirName)
		{
			// Only one trailing slash is removed. So "photos//" becomes "photos/", and the search
			// below then yields an empty Key.
			if (DirName.EndsWith("/") == true)
			{
				DirName = DirName.Substring(0, DirName.Length - 1);
			}

			int index = DirName.LastIndexOf("/");
			if (index >= 0)
			{
				DirName = DirName.Substring(index + 1);
			}
			ETag = "";
			Key = DirName;
			DateTime dt = DateTime.Now;
			// The "R" format writes RFC 1123 text labelled GMT without converting the value. The
			// local time therefore has to be turned into UTC first, or the label would not match
			// the clock.
			dt = dt.ToUniversalTime();
			LastModified = dt.ToString("R");
			Size = 0;
		}

		/// <summary>
		/// Deletion details default to 0 and null, and only the FileNode constructor fills them.
		/// </summary>
		private long _LastDeleteTick = 0;
		private string _LastDeleteUserId = null;
		[DataMember]
		public long LastDeleteTick
		{
			get { return _LastDeleteTick; }
			set { _LastDeleteTick = value; }
		}
		[DataMember]
		public string LastDeleteUserId
		{
			get { return _LastDeleteUserId; }
			set { _LastDeleteUserId = value; }
		}
        /// <summary>
        /// These three auto-properties carry no DataMember, so DataContractSerializer does not
        /// write them. No constructor here sets them.
        /// </summary>
        public string OrigLastWriteTime
        {
            get;
            set;
        }

        public string OrigLastVerWriteTime
        {
            get;
            set;
        }

        public string VersionNote
        {
            get;
            set;
        }
		
		/// <summary>
		/// Copies a FileNode and splits its key from the end. Text after the last '^' becomes
		/// UpdateUid, and the suffix from the last '@' gives LastOp. Digits after '#' within that
		/// suffix give Version and EDTTag. For "plan.txt@u#12^k1" the result is UpdateUid "k1",
		/// LastOp 'u', Key "plan.txt", EDTTag "12" and Version 12.
		/// </summary>
		public FileVersionNode(FileNode Node)
		{
			Key = Node.Key;
			LastModified = Node.LastModified;
			ETag = Node.ETag;
			Context = Node.Context;
			Version = Node.Version;
			Size = Node.Size;

			//we need to process Key and decode the version fields
			OrigKey = Node.Key;
			this.LastDeleteTick = Node.LastDeleteTick;
			this.LastDeleteUserId = Node.LastDeleteUserId;

			// The '^' part is removed before looking for '@', so an '@' inside the update uid is
			// never mistaken for the operation suffix.
			int index = Key.LastIndexOf('^');
			if (index != -1)
			{
				UpdateUidField = Key.Substring(index + 1);
				Key = Key.Substring(0, index);
			}
			index = Key.LastIndexOf("@");
			// Without '@' the constructor stops here. LastOp, Version and EDTTag keep their
			// defaults or the values copied from Node.
			if (index == -1) return;
			string xtra = Key.Substring(index);
			
			// opchar[0] is always '@', so the operation code is the second character. A suffix of
			// just "@" or "@x" has two characters or fewer and gets 'm' instead.
			char[] opchar = xtra.ToCharArray();

			//@uXXX,@pubsharelink,@mYESMOVE1
			if (opchar.Length > 2) LastOp = opchar[1];
			else LastOp = 'm'; //hard code to create a copyback

			// Key loses everything from '@' on, whether or not a '#' number follows.
			Key = Key.Substring(0, index);
			//@u00000000e968d35396ab47a78a0114ab375bcfb2
			index = xtra.IndexOf('#');
			// With no '#' in the suffix, Version stays as copied from Node and EDTTag stays empty.
			if (index == -1) return;
			xtra = xtra.Substring(index + 1);
			
			// Int64.Parse is not guarded. Text after '#' that is empty or not a whole number
			// throws FormatException, and text too large for Int64 throws OverflowException.
			// Either exception leaves the constructor after Key, UpdateUid and LastOp have already
			// been changed.
			Int64 v = Int64.Parse(xtra);
			// Values above Int32.MaxValue are shifted down by 4294967296. For example, 4294967295
			// becomes -1 and 2147483648 becomes -2147483648. EDTTag still keeps the unshifted
			// text.
			if (v > 2147483647)
			{
				v -= 4294967296;
			}
			Version = v;
			EDTTagField = xtra;
		}

	}
	/// <summary>
	/// Result of enumerating file versions. It adds no parsing of its own, so FromJson and FromXML
	/// come from Result. VersionList is null until set, and CanWrite starts true.
	/// </summary>
	[DataContract(Namespace = "")]
	public class EnumFileVersionResult : Result
	{
		private List<FileVersionNode> _vers = null;
		private bool _canwrite = true;
        [DataMember(Order = 0)]
        public List<FileVersionNode> VersionList
        {
            get { return _vers; }
            set { _vers = value; }
        }
        [DataMember(Order = 3)]
        public bool CanWrite
        {
            get { return _canwrite; }
            set { _canwrite = value; }
        }
	}

	/*
	 * User
	 */

	[DataContract(Namespace = "")]
	public class EnumUserResult : Result
	{
		/// <summary>
		/// Null until FromJson or FromXML finds a UserList entry or a caller sets it.
		/// </summary>
		private List<SingleUser> _users = null;


		[DataMember(Order = 3)]
		public List<SingleUser> UserList
		{
			get { return _users; }
			set { _users = value; }
		}

        /// <summary>
        /// Parses the shared Result fields first, then builds a fresh UserList from the "UserList"
        /// entry. The entry must be a List&lt;object&gt; whose items are Dictionary&lt;string,
        /// object&gt;. Any other shape throws InvalidCastException, which is not caught here. A
        /// missing key leaves UserList as it was, and an empty array gives an empty list.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);

            string key = "UserList";
            if (JsonObj.ContainsKey(key))
            {
                List<object> List = (List<object>)JsonObj[key];
                UserList = new List<SingleUser>();
                foreach (object item in List)
                {
                    SingleUser User = new SingleUser();
                    User.FromJson((Dictionary<string, object>)item);
                    UserList.Add(User);
                }
            }
        }

        /// <summary>
        /// The XPath "//UserList" starts at the root of the document that owns node, not at node
        /// itself. The first UserList element anywhere in that document is therefore used. Each of
        /// its child nodes becomes one SingleUser, whose own FromXML searches below that child with
        /// ".//" paths.
        /// </summary>
        public override void FromXML(System.Xml.XmlNode node)
        {
            base.FromXML(node);
            string xpath = "//UserList";

            if (node.SelectNodes(xpath).Count > 0)
            {
                UserList = new List<SingleUser>();
                foreach (XmlNode item in node.SelectNodes(xpath).Item(0).ChildNodes)
                {
                    SingleUser User = new SingleUser();
                    User.FromXML(item);
                    UserList.Add(User);
                }
            }
        }
	}

	/// <summary>
	/// Result listing devices. DeviceList is null until set, and this class adds no parsing
	/// override.
	/// </summary>
	[DataContract(Namespace = "")]
	public class EnumDeviceResult : Result
	{
		private List<GladDBDeviceNode> _devices = null;


		[DataMember(Order = 3)]
		public List<GladDBDeviceNode> DeviceList
		{
			get { return _devices; }
			set { _devices = value; }
		}
	}

	/// <summary>
	/// Result holding one user. User stays null unless FromJson finds a "User" key or a caller sets
	/// it.
	/// </summary>
	[DataContract(Namespace = "")]
	public class SingleUserResult : Result
	{
		private SingleUser _user = null;


		[DataMember(Order = 3)]
		public SingleUser User
		{
			get { return _user; }
			set { _user = value; }
		}

        /// <summary>
        /// A "User" key always replaces _user with a new SingleUser, before any of its fields are
        /// read. The value is taken with 'as', so a value that is not a Dictionary&lt;string,
        /// object&gt; becomes null. SingleUser.FromJson then throws NullReferenceException at its
        /// first ContainsKey call.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);

            string key = "User";
            if (JsonObj.ContainsKey(key))
            {
                _user = new SingleUser();
                _user.FromJson(JsonObj["User"] as Dictionary<string, object>);
            }
        }
	}

	//Query if user name or some other property is being used
	[DataContract(Namespace = "")]
	public class QueryUserResult : Result
	{
		/// <summary>
		/// Name and email stay null until FromJson fills them or a caller sets them.
		/// </summary>
		private string _firstname = null;
		private string _lastname = null;
		private string _email = null;

		[DataMember(Order = 3)]
		public string FirstName
		{
			get { return _firstname; }
			set { _firstname = value; }
		}
		[DataMember(Order = 4)]
		public string LastName
		{
			get { return _lastname; }
			set { _lastname = value; }
		}
		[DataMember(Order = 5)]
		public string Email
		{
			get { return _email; }
			set { _email = value; }
		}

        /// <summary>
        /// Each of the three keys is optional and read on its own. A value that is not a string
        /// makes the cast throw; the exception is discarded and that property keeps its earlier
        /// value. A JSON null casts to a null string and clears the property.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);
            string key = "FirstName";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    FirstName = (String)JsonObj[key];
                }
                catch (Exception) { }
            }
            key = "LastName";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    LastName = (String)JsonObj[key];
                }
                catch (Exception) { }
            }
            key = "Email";
            if (JsonObj.ContainsKey(key))
            {
                try
                {
                    Email = (String)JsonObj[key];
                }
                catch (Exception) { }
            }
        }
	}
	
	/// <summary>
	/// User record. Several members share an Order value (7, 9, 18, 21, 26, 27), and
	/// DataContractSerializer writes each tie alphabetically. AddOn has no Order, so it comes
	/// before all of them. Properties without DataMember, such as NotificationsRight,
	/// StorageFolder, TwoFAEnabled, PwdHashHash and the display helpers, are left out of the
	/// contract.
	/// </summary>
	[DataContract(Namespace = "")]
	[Serializable]
	public class SingleUser // same as the DB, with columns shown as properties
	{
		private string _firstname = null;
		private string _lastname = null;
		private string _email = null;
		// not store in the DB, need to be computed
		private DateTime _lastvisit;
		/// <summary>
		/// Created, LastVisit and the Guid fields start at their type defaults, DateTime.MinValue
		/// and Guid.Empty, until set or parsed.
		/// </summary>
		private DateTime _created;
		private string _assignserver = null;
		private Guid _userguid;
		private bool _isadmin;
		private bool _isguest = false;

		private bool _isactivated;
		private bool _isdeleted;
		private Guid _domainid;

		/// <summary>
		/// Both FromJson and FromXML keep TrialEndTime as raw text; it is never parsed to a
		/// DateTime.
		/// </summary>
		private string _trialendtime = "";

		[DataMember(Order = 0)]
		public string FirstName
		{
			get { return _firstname; }
			set { _firstname = value; }
		}
		[DataMember(Order = 1)]
		public string LastName
		{
			get { return _lastname; }
			set { _lastname = value; }
		}
		[DataMember(Order = 2)]
		public string Email
		{
			get { return _email; }
			set { _email = value; }
		}
		[DataMember(Order = 3)]
		public DateTime LastVisit
		{
			get { return _lastvisit; }
			set { _lastvisit = value; }
		}
		[DataMember(Order = 4)]
		public DateTime Created
		{
			get { return _created; }
			set { _created = value; }
		}
		[DataMember(Order = 5)]
		public string AssignedServer
		{
			get { return _assignserver; }
			set { _assignserver = value; }
		}
		[DataMember(Order = 6)]
		public Guid UserGuid
		{
			get { return _userguid; }
			set { _userguid = value; }
		}
		[DataMember(Order = 7)]
		public bool IsAdmin
		{
			get { return _isadmin; }
			set { _isadmin = value; }
		}
		/// <summary>
		/// IsGuest shares Order 7 with IsAdmin, and alphabetically IsAdmin is written first.
		/// </summary>
		[DataMember(Order = 7)]
		public bool IsGuest
		{
			get { return _isguest; }
			set { _isguest = value; }
		}

		/// <summary>
		/// TrialEndTime is declared before IsActivated but written after it, because its Order 9 is
		/// higher than IsActivated's 8. Within the tie with IsDeleted, IsDeleted sorts first.
		/// </summary>
		[DataMember(Order = 9)]
		public string TrialEndTime
		{
			get { return _trialendtime; }
			set { _trialendtime = value; }
		}

		[DataMember(Order = 8)]
		public bool IsActivated
		{
			get { return _isactivated; }
			set { _isactivated = value; }
		}

		

		[DataMember(Order = 9)]
		public bool IsDeleted
		{
			get { return _isdeleted; }
			set { _isdeleted = value; }
		}
		[DataMember(Order = 10)]
		public Guid DomainId
		{
			get { return _domainid; }
			set { _domainid = value; }
		}
		private bool _isrootadmin = false;
		[DataMember(Order = 11)]
		public bool IsRootAdmin
		{
			get { return _isrootadmin; }
			set { _isrootadmin = value; }
		}

		/// <summary>
		/// Quota defaults to 1024^3 = 1073741824 bytes and QuotaUsed to a fixed nonzero amount, so
		/// an instance that was never filled still reports both. FromJson and FromXML replace them
		/// only when the keys are present and parse.
		/// </summary>
		private long _quota = 1024 * 1024 * 1024;
		private long _used = 286000000;

		[DataMember(Order = 12)]
		public long Quota
		{
			get { return _quota; }
			set { _quota = value; }
		}
		[DataMember(Order = 13)]
		public long QuotaUsed
		{
			get { return _used; }
			set { _used = value; }
		}

		private string _ProductType = "GCLOUD";
		[DataMember(Order = 14)]
		public string ProductType
		{
			get
			{
				return _ProductType;
			}
			set { _ProductType = value; }
		}

		private bool _HasStorage = true;


		[DataMember(Order = 15)]
		public bool HasStorage
		{
			get { return _HasStorage; }
			set { _HasStorage = value; }
		}

		private bool _SnapshotBackup = true;

		[DataMember(Order = 16)]
		public bool SnapshotBackup
		{
			get { return _SnapshotBackup; }
			set { _SnapshotBackup = value; }
		}

		private bool _MountCloudStorage = true;

		[DataMember(Order = 17)]
		public bool MountCloudStorage
		{
			get { return _MountCloudStorage; }
			set { _MountCloudStorage = value; }
		}

		private string _Read = "";
		private string _Write = "";
		private string _Share = "";
		private string _DenyAcl = "";
		private string _Owner = "";


		/// <summary>
		/// The five access-right strings all use Order 18. They are written alphabetically:
		/// DenyAcl, OwnerRight, ReadRight, ShareRight, WriteRight.
		/// </summary>
		[DataMember(Order = 18)]
		public string ReadRight
		{
			get { return _Read; }
			set { _Read = value; }
		}
		[DataMember(Order = 18)]
		public string WriteRight
		{
			get { return _Write; }
			set { _Write = value; }
		}
		[DataMember(Order = 18)]
		public string ShareRight
		{
			get { return _Share; }
			set { _Share = value; }
		}
		[DataMember(Order = 18)]
		public string DenyAcl
		{
			get { return _DenyAcl; }
			set { _DenyAcl = value; }
		}
		[DataMember(Order = 18)]
		public string OwnerRight
		{
			get { return _Owner; }
			set { _Owner = value; }
		}

		/// <summary>
		/// NotificationsRight has no DataMember, so unlike the other rights it is not part of the
		/// contract.
		/// </summary>
		private bool _Notifications = false;
		public bool NotificationsRight
		{
			get { return _Notifications; }
			set { _Notifications = value; }
		}
		private bool _EnforceQuotaOnClient = true;
		[DataMember(Order = 19)]
		public bool EnforceQuotaOnClient
		{
			get { return _EnforceQuotaOnClient; }
			set { _EnforceQuotaOnClient = value; }
		}
		

		private string _Edition = "";
		[DataMember(Order = 20)]
		public string Edition
		{
			get { return _Edition; }
			set { _Edition = value; }
		}
		private string _Delete = "";


		/// <summary>
		/// DeleteRight and ADDomain both use Order 21, and ADDomain sorts first.
		/// </summary>
		[DataMember(Order = 21)]
		public string DeleteRight
		{
			get { return _Delete; }
			set { _Delete = value; }
		}

		private string _List = "";
		[DataMember(Order = 22)]
		public string ListRight
		{
			get { return _List; }
			set { _List = value; }
		}
		private string _MemberOf = "";

		[DataMember(Order = 23)]
		public string MemberOf
		{
			get { return _MemberOf; }
			set { _MemberOf = value; }
		}

        public string ControlDisplay
        {
            get;
            set;
        }

		private string _Desc = "";
		[DataMember(Order = 24)]
		public string Description
		{
			get { return _Desc; }
			set { _Desc = value; }
		}

		private string _Sid = "";

		[DataMember(Order = 25)]
		public string Sid
		{
			get { return _Sid; }
			set { _Sid = value; }
		}

		private bool _IsADUser = false;

		[DataMember(Order = 26)]
		public bool IsADUser
		{
			get { return _IsADUser; }
			set { _IsADUser = value; }
		}


		/// <summary>
		/// Neither parser checks UserType, so any string present under the key replaces this
		/// default.
		/// </summary>
		private string _UserType = "9379F3BF-16C4-4B24-8FF7-5164142F0A47"; //normal user
		[DataMember(Order = 26)]
		public string UserType
		{
			get { return _UserType; }
			set { _UserType = value; }
		}

		private bool _ispersonalaccount = false;

		/// <summary>
		/// Four members share Order 27 and are written as DisableClientSideCache,
		/// DisableOfflineFolder, IsBizAccount, IsPersonalAccount. IsADUser and UserType likewise
		/// share Order 26, with IsADUser first.
		/// </summary>
		[DataMember(Order = 27)]
		public bool IsPersonalAccount
		{
			get { return _ispersonalaccount; }
			set { _ispersonalaccount = value; }
		}

		private bool _clientsidecachedisabled = false;

		[DataMember(Order = 27)]
		public bool DisableClientSideCache
		{
			get { return _clientsidecachedisabled; }
			set { _clientsidecachedisabled = value; }
		}
		private bool _offlinefolderdisabled = false;

		[DataMember(Order = 27)]
		public bool DisableOfflineFolder
		{
			get { return _offlinefolderdisabled; }
			set { _offlinefolderdisabled = value; }
		}

		private bool _isbizaccount = false;
		[DataMember(Order = 27)]
		public bool IsBizAccount
		{
			get { return _isbizaccount; }
			set { _isbizaccount = value; }
		}

		private string _InstanceId = "";
		[DataMember(Order = 28)]
		public string InstanceId { get { return _InstanceId; } set { _InstanceId = value; } }

		private bool _ForceVersioned = false;
		[DataMember(Order = 29)]
		public bool ForceVersioned { get { return _ForceVersioned; } set { _ForceVersioned = value; } }

		private bool _ForceOffline = false;
		[DataMember(Order = 30)]
		public bool ForceOffline { get { return _ForceOffline; } set { _ForceOffline = value; } }

		private string _EncId = "";
		[DataMember(Order = 31)]
		public string EncId { get { return _EncId; } set { _EncId = value; } }
		private bool _TeamFolderOwner = false;
		[DataMember(Order = 32)]
		public bool TeamFolderOwner { get { return _TeamFolderOwner; } set { _TeamFolderOwner = value; } }

		//The whole AddOn string
		private string _AddOn = "";
		[DataMember]
		public string AddOn { get { return _AddOn; } set { _AddOn = value; } }

		/// <summary>
		/// The setter turns null or empty into "", so the getter never returns null.
		/// </summary>
		private string _CreateByEmail = "";
		[DataMember(Order=33)]
		public string CreateByEmail { get { return _CreateByEmail; } set { if (string.IsNullOrEmpty(value)) _CreateByEmail = ""; else _CreateByEmail = value; } }

		private string _AdDomain = "";
		[DataMember(Order = 21)]
		public string ADDomain
		{
			get
			{
				return _AdDomain;
			}
			set { _AdDomain = value; }
		}
		private string _StorageFolder = null;
		public string StorageFolder
		{
			get { return _StorageFolder; }
			set { _StorageFolder = value; }
		}


        /// <summary>
        /// Inline style for an enable control: hidden for admins, and for everyone else shown only
        /// when the account is activated. DisableDisplay is its counterpart. A non-admin sees
        /// exactly one of the two controls, and an admin sees neither.
        /// </summary>
        public string EnableDisplay
        {
            get
            {
                if (IsAdmin)
                    return "display:none;";

                if (this.IsActivated)
                    return "";
                else
                    return "display:none;";
            }
        }

        /// <summary>
        /// For a non-admin that is not activated, this returns a grey colour style instead of
        /// hiding. With IsAdmin false and IsActivated false, it gives " color:#808080!important;"
        /// while EnableDisplay gives "display:none;".
        /// </summary>
        public string DisableDisplay
        {
            get
            {
                if (IsAdmin)
                    return "display:none;";

                if (this.IsActivated)
                    return "display:none;";
                else
                    return " color:#808080!important;";
            }
        }
         public string AbbrevClass { get; set; }

         public string DefaultAvarta
         {
             get;
             set;
         }

        public string AceTypeDisplay
        {
            get;
            set;
        }
        public string OwnerDisplay
        {
            get;
            set;
        }

        bool _twoFAEnabled = false;
        public bool TwoFAEnabled
        {
            get { return _twoFAEnabled; }
            set { _twoFAEnabled = value; }
        }
        public string PwdHashHash
        {
            get;
            set;
        }

        public string SubscribeChangeCheck
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to empty_subfolder. A fresh instance therefore has EmptySubfolderSelect return
        /// "selected", and the other three select helpers return empty strings.
        /// </summary>
        private FolderAclInheriteClass _iclass = FolderAclInheriteClass.empty_subfolder;
        public FolderAclInheriteClass InheritClass
        { get { return _iclass; } set { _iclass = value; } }

        private string _fromPath = "";
        public string InheritedFrom
        { get { return _fromPath; } set { _fromPath = value; } }

        /// <summary>
        /// Hides the edit control only when InheritClass is inherited, the same case in which
        /// InheritedSelect returns "selected".
        /// </summary>
        public string EditDisplay
        {
            get
            {
                if (InheritClass == FolderAclInheriteClass.inherited)
                    return "display:none";
                return "";
            }
        }

        /// <summary>
        /// Each select helper tests a different InheritClass value, so at most one of the four
        /// returns "selected".
        /// </summary>
        public string ThisFolderSelect
        {
            get
            {
                if (InheritClass == FolderAclInheriteClass.this_folder)
                    return "selected";
                return "";
            }
        }

        public string SubfolderSelect
        {
            get
            {
                if (InheritClass == FolderAclInheriteClass.sub_folder)
                    return "selected";
                return "";
            }
        }

        public string EmptySubfolderSelect
        {
            get
            {
                if (InheritClass == FolderAclInheriteClass.empty_subfolder)
                    return "selected";
                return "";
            }
        }

        public string InheritedSelect
        {
            get {
                if (InheritClass == FolderAclInheriteClass.inherited)
                    return "selected";
                return "";
                }
        }
        static readonly DateTime InvalidTime = new DateTime(2000, 1, 1);

        /// <summary>
        /// Reads the "/Date(ms+zone)/" JSON date form or bare milliseconds, and returns that many
        /// milliseconds after the start of 1970. The wrapper is removed and everything from the
        /// first '+', or if none the first '-', is cut off, so the zone offset is ignored.
        /// "/Date(86400000+0100)/" becomes "86400000", one day after the 1970 start. Null or empty
        /// input, and any exception, give new DateTime().
        /// </summary>
        public static DateTime ConvertToDate(string date)
        {
            DateTime d = new DateTime();
            try
            {
                if (!String.IsNullOrEmpty(date))
                {
                    date = date.Replace("/Date(", string.Empty).Replace(")/", string.Empty);
                    int indexOfTime = date.IndexOf("+");
                    // A leading '-' sits at index 0, so a negative count is cut to an empty
                    // string. TryParse then fails, and the result is the 1970 start rather than a
                    // time before it.
                    if (indexOfTime < 0)
                        indexOfTime = date.IndexOf("-");
                    long milSeconds = 0;
                    if (indexOfTime >= 0)
                        date = date.Remove(indexOfTime);
                    // The TryParse result is ignored. On failure milSeconds is 0, so unparseable
                    // text yields the 1970 start.
                    long.TryParse(date, out milSeconds);

                    System.Globalization.CultureInfo cul =
                        new System.Globalization.CultureInfo("en-GB");
                    d = DateTime.Parse("1970,1,1", cul)
                                   .AddMilliseconds(Convert.ToDouble(milSeconds));
                }
            }
            catch
            {
                d = new DateTime();

            }
            return d;
        }

        /// <summary>
        /// Reads only the listed properties from a JSON dictionary; rights, Edition, MemberOf and
        /// other members are not read. Each key is optional and handled on its own. A missing key
        /// leaves the property untouched, and a failed cast or parse is swallowed so the remaining
        /// keys still load. The casts are unboxing casts: booleans must arrive as boxed bool, and
        /// Quota or QuotaUsed as boxed Int64. A boxed Int32 throws InvalidCastException and is
        /// ignored.
        /// </summary>
        public virtual void FromJson(Dictionary<string, object> JsonObj)
        {
            string addr = "FirstName";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    FirstName = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "LastName";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    LastName = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "Email";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    Email = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "LastVisit";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    // Dates must arrive as strings. ConvertToDate does not throw, so here only a
                    // value that is not a string is skipped.
                    LastVisit = ConvertToDate((string)JsonObj[addr]);
                }
                catch (Exception)
                {

                }
            }
            addr = "Created";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    Created = ConvertToDate((string)JsonObj[addr]);
                }
                catch (Exception)
                {

                }
            }
            addr = "AssignedServer";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    AssignedServer = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "UserGuid";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    // new Guid rejects text in no recognised Guid format with FormatException,
                    // which leaves UserGuid unchanged.
                    UserGuid = new Guid((string)JsonObj[addr]);
                }
                catch (Exception)
                {

                }
            }
            addr = "IsAdmin";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsAdmin = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }

            addr = "IsGuest";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsGuest = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "TrialEndTime";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    TrialEndTime = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "IsActivated";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsActivated = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "IsDeleted";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsDeleted = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "DomainId";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    DomainId = new Guid((string)JsonObj[addr]);
                }
                catch (Exception)
                {

                }
            }
            addr = "IsRootAdmin";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsRootAdmin = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "Quota";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    Quota = (Int64)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "QuotaUsed";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    QuotaUsed = (Int64)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "EnforceQuotaOnClient";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    EnforceQuotaOnClient = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "IsADUser";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    IsADUser = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "UserType";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    UserType = (string)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "DisableClientSideCache";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    DisableClientSideCache = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }
            addr = "ForceVersioned";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    ForceVersioned = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }

            addr = "ForceOffline";
            if (JsonObj.ContainsKey(addr))
            {
                try
                {
                    ForceOffline = (bool)JsonObj[addr];
                }
                catch (Exception)
                {

                }
            }

        }

        /// <summary>
        /// Fills the properties from XML, one element per property. Each XPath starts with ".//", so
        /// the search runs below node (one user of a list), and the first match in document
        /// order wins. A missing element leaves the property unchanged, and
        /// a parse failure is swallowed per field.
        /// </summary>
        public virtual void FromXML(System.Xml.XmlNode node)
        {
            string addr = ".//FirstName";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    FirstName = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = ".//LastName";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    LastName = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = ".//Email";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    Email = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = ".//LastVisit";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    // The element text goes through ConvertToDate, so it has to hold the
                    // "/Date(ms)/" form or bare milliseconds. Other text gives the 1970 start, and
                    // empty text gives new DateTime().
                    LastVisit = ConvertToDate(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//Created";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    Created = ConvertToDate(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//AssignedServer";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    AssignedServer = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = ".//UserGuid";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    UserGuid = new Guid(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//IsAdmin";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    // bool.Parse accepts "True" or "False" in any letter case, with surrounding
                    // spaces. Text such as "1" or "0" throws, and the property keeps its value.
                    IsAdmin = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }

            addr = ".//IsGuest";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsGuest = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//TrialEndTime";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    TrialEndTime = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = ".//IsActivated";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsActivated = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//IsDeleted";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsDeleted = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//DomainId";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    DomainId = new Guid(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//IsRootAdmin";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsRootAdmin = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            // The name test is exact, so ".//Quota" does not match QuotaUsed elements.
            addr = ".//Quota";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    // Int64.Parse accepts only an optional sign and digits with surrounding
                    // spaces. Empty or decimal text throws, and the earlier value is kept.
                    Quota = Int64.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//QuotaUsed";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    QuotaUsed = Int64.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//EnforceQuotaOnClient";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    EnforceQuotaOnClient = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//IsADUser";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    IsADUser = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//UserType";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    UserType = node.SelectNodes(addr).Item(0).InnerText;
                }
                catch (Exception)
                {

                }
            }
            addr = ".//DisableClientSideCache";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    DisableClientSideCache = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
            addr = ".//ForceVersioned";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    ForceVersioned = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }

            addr = ".//ForceOffline";
            if (node.SelectNodes(addr).Count > 0)
            {
                try
                {
                    ForceOffline = bool.Parse(node.SelectNodes(addr).Item(0).InnerText);
                }
                catch (Exception)
                {

                }
            }
        }
	}
	/// <summary>
	/// Descriptor for an app entry with a name, a Guid and several URL and text fields. All are
	/// plain get/set, starting as null or Guid.Empty.
	/// </summary>
	[DataContract(Namespace = "")]
	public class AppNode
	{
		private string name;
		private Guid uid;
		private string iconUrl;
		private string actionUrl;
		private string help;
		private string desc;
		private string signupUrl;

		[DataMember(Order = 0)]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		[DataMember(Order = 1)]
		public Guid Uid
		{
			get { return uid; }
			set { uid = value; }
		}
		[DataMember(Order = 2)]
		public string IconUrl
		{
			get { return iconUrl; }
			set { iconUrl = value; }
		}
		[DataMember(Order = 3)]
		public string ActionUrl
		{
			get { return actionUrl; }
			set { actionUrl = value; }
		}
		[DataMember(Order = 4)]
		public string SignupUrl
		{
			get { return signupUrl; }
			set { signupUrl = value; }
		}
		[DataMember(Order = 5)]
		public string Help
		{
			get { return help; }
			set { help = value; }
		}
		[DataMember(Order = 6)]
		public string Description
		{
			get { return desc; }
			set { desc = value; }
		}

	}
	/// <summary>
	/// Name, Guid and URL of a service entry, serialized in that order.
	/// </summary>
	[DataContract(Namespace = "")]
	public class ServiceNode
	{
		private string name;
		private Guid uid;
		private string serviceUrl;

		[DataMember(Order = 0)]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		[DataMember(Order = 1)]
		public Guid Uid
		{
			get { return uid; }
			set { uid = value; }
		}
		[DataMember(Order = 2)]
		public string ServiceUrl
		{
			get { return serviceUrl; }
			set { serviceUrl = value; }
		}

	}
	/***
	 * 	upload & download Ticket & related
	 */

	[DataContract(Namespace = "")]
	public class ChunkUploadSessionResult : Result
	{

		/// <summary>
		/// Chunked upload session result with an id, a chunk size and a content-exists flag. The
		/// public _SessionId field has no DataMember, so only the SessionId property enters the
		/// contract.
		/// </summary>
		public string _SessionId;
		[DataMember]
		public string SessionId
		{
			get { return _SessionId; }
			set { _SessionId = value; }
		}

		//8M
		private long _ChunkSize = 8 * 1024 * 1024;
		/// <summary>
		/// ChunkSize defaults to 8 * 1024 * 1024 = 8388608 bytes unless a value is assigned.
		/// </summary>
		[DataMember]
		public long ChunkSize
		{
			get { return _ChunkSize; }
			set { _ChunkSize = value; }
		}

		private bool _ContentExists = false;
		[DataMember(Order = 26)]
		public bool ContentExists { get { return _ContentExists; } set { _ContentExists = value; } }


	}

	/// <summary>
	/// Upload result with status, next step, target Url and Method, form-post field names and
	/// several NamedValue lists. Members that share Order 20, 23 or 25 are written alphabetically
	/// within each tie. For Order 20 that is AttachedStorage, DomainId, NeedsReport,
	/// NeedsReportFullSize, UserId, and for Order 25 it is DAREPwd, GITOrigPath, SessionKey.
	/// </summary>
	[DataContract(Namespace = "")]
	public class UploadResult : Result
	{
		private string status;
		private string nextstep;
		private List<NamedValue> para;

		[DataMember(Order = 10)]
		public string Status
		{
			get { return status; }
			set { status = value; }
		}
		[DataMember(Order = 11)]
		public string NextStep
		{
			get { return nextstep; }
			set { nextstep = value; }
		}
		[DataMember(Order = 12)]
		public List<NamedValue> Para
		{
			get { return para; }
			set { para = value; }
		}
		
		private bool _homedir = false;
		[DataMember(Order = 13)]
		public bool IsHomeDirectory
		{
			get { return _homedir; }
			set { _homedir = value; }
		}

		private List<NamedValue> meta;
		[DataMember(Order = 14)]
		public List<NamedValue> Meta
		{
			get { return meta; }
			set { meta = value; }
		}
		private string url;
		[DataMember(Order = 15)]
		public string Url
		{
			get { return url; }
			set { url = value; }
		}
		private string method;
		[DataMember(Order = 16)]
		public string Method
		{
			get { return method; }
			set { method = value; }
		}
		private List<NamedValue> signedmeta;
		[DataMember(Order = 17)]
		public List<NamedValue> SignedMeta
		{
			get { return signedmeta; }
			set { signedmeta = value; }
		}
		string _filename;
		[DataMember(Order = 18)]
		public string FormPostFileName { get { return _filename; } set { _filename = value; } }
		string _formpostfilefield;
		[DataMember(Order = 19)]
		public string FormPostFileField { get { return _formpostfilefield; } set { _formpostfilefield = value; } }
		bool _needsReport = false;
		[DataMember(Order = 20)]
		public bool NeedsReport { get { return _needsReport; } set { _needsReport = value; } }
		private bool _needsReportFullSize = false;
		[DataMember(Order = 20)]
		public bool NeedsReportFullSize { get { return _needsReportFullSize; } set { _needsReportFullSize = value; } }


		bool _ReportSizeChange;
		[DataMember(Order = 21)]
		public bool ReportSizeChange { get { return _ReportSizeChange; } set { _ReportSizeChange = value; } }
		private List<NamedValue> postmeta;
		long _Reserved;

		[DataMember(Order = 22)]
		public long Reserved { get { return _Reserved; } set { _Reserved = value; } }
		private string _VerStr = "";
		[DataMember(Order = 23)]
		public string UploadVerStr { get { return _VerStr; } set { _VerStr = value; } }

		[DataMember(Order = 24)]
		public List<NamedValue> PostMeta
		{
			get { return postmeta; }
			set { postmeta = value; }
		}
		private string _DAREPwd = "";
		[DataMember(Order = 25)]
		public string DAREPwd { get { return _DAREPwd; } set { _DAREPwd = value; } }

		private string _SessionKey = "";
		[DataMember(Order = 25)]
		public string SessionKey { get { return _SessionKey; } set { _SessionKey = value; } }

		private bool _attachedStorage = false;
		[DataMember(Order = 20)]
		public bool AttachedStorage
		{
			get { return _attachedStorage; }
			set { _attachedStorage = value; }
		}

		private Guid _DomainId;
		[DataMember(Order = 20)]
		public Guid DomainId
		{
			get
			{
				return (_DomainId);
			}
			set { _DomainId = value; }
		}

		private Guid _UserId;
		[DataMember(Order = 20)]
		public Guid UserId
		{
			get { return _UserId; }
			set { this._UserId = value; }
		}



		//Used by Export service
		private string _ticket = "";
		[DataMember(Order = 23)]
		public string Ticket
		{
			get
			{
			    return _ticket;
			}

			set { _ticket = value; }
		}
		private string _GITOrigPath = "";
		[DataMember(Order = 25)]
		public string GITOrigPath { get { return _GITOrigPath; } set { _GITOrigPath = value; } }

		private bool _ContentExists = false;
		[DataMember(Order = 26)]
		public bool ContentExists { get { return _ContentExists; } set { _ContentExists = value; } }

		/// <summary>
		/// Only Para is created here, so callers can add to it at once. Meta, SignedMeta and
		/// PostMeta stay null until assigned.
		/// </summary>
		public UploadResult()
		{
			para = new List<NamedValue>();
		}
		
	}
}
