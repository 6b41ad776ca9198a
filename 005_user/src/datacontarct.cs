/*
 * Defines the wire types of a file-sharing service: share records for users and for the system,
 * reseller sales, file details with comments, locks and access lists, groups, several plain record
 * classes, and enums for audit actions, branding tasks and scan stages. WCF's
 * DataContractSerializer handles the types marked DataContract with an empty namespace. It writes
 * base-class members first, then each class's own members by ascending Order, breaking ties
 * alphabetically, so Order values fix the element sequence on the wire. The IStorageService
 * contracts return these types from sessionless operations, and MimeType maps a file name's
 * extension to a content type read from the Windows registry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.ServiceModel;
namespace user {
/// <summary>
/// Share record as one user sees it. With Order ties broken alphabetically, the wire order is
/// ShareUid, AllowDeny, CanWrite, CanRead, HideDenied, ShareName, CreateDate, Expiration, CanShare,
/// CanShareRoot, DenyFolderCreation, WhiteIPList, DisableCache.
/// </summary>
[DataContract(Namespace = "")]
public class ShareForUser
{
	/// <summary>
	/// Copies every serialized member of su, so the copy holds only value types and strings and
	/// later changes to su do not reach it. Owner needs no copy because it is derived from
	/// AllowDeny. A null su throws NullReferenceException on the first assignment.
	/// </summary>
	public ShareForUser(ShareForUser su)
	{
		this.AllowDeny = su.AllowDeny;
		this.ShareUid = su.ShareUid;
		this.CanWrite = su.CanWrite;
		this.CanRead = su.CanRead;
		this.ShareName = su.ShareName;
		this.CreateDate = su.CreateDate;
		this.Expiration = su.Expiration;
		this.CanShare = su.CanShare;
		this.DisableCache = su.DisableCache;
		this.CanShareRoot = su.CanShareRoot;
		this.HideDenied = su.HideDenied;
		this.DenyFolderCreation = su.DenyFolderCreation;
		this.WhiteIPList = su.WhiteIPList;
	}
	/// <summary>
	/// Objects built with new get the field initializers below, so CanShareRoot starts true and the
	/// other restriction flags start false. DataContractSerializer runs neither constructors nor
	/// initializers when deserializing, so a member missing from incoming data keeps its type
	/// default; for example, CanShareRoot becomes false.
	/// </summary>
	public ShareForUser() { }

	[DataMember(Order=0)]
	public Guid ShareUid
	{
		get { return _shareuid; }
		set { _shareuid = value; }
	}
	/// <summary>
	/// Allow if true, Deny if false
	/// </summary>
	[DataMember(Order=1)]
	public bool AllowDeny
	{
		get { return _allowdeny; }
		set { _allowdeny = value; }
	}

	[DataMember(Order=2)]
	public bool CanWrite
	{
		get { return _canwrite; }
		set { _canwrite = value; }
	}

	[DataMember(Order=3)]
	public bool CanRead
	{
		get { return _canread; }
		set { _canread = value; }
	}

	/// <summary>
	/// Shares Order 3 with CanRead, so its place after CanRead comes only from alphabetical
	/// sorting.
	/// </summary>
	[DataMember(Order=3)]
	public bool HideDenied
	{
		get { return _HideDenied; }
		set { _HideDenied = value; }
	}

	[DataMember(Order = 7)]
	public bool DenyFolderCreation
	{
		get { return _DenyFolderCreation; }
		set { _DenyFolderCreation = value; }
	}

	[DataMember(Order = 7)]
	public string WhiteIPList
	{
		get { return _WhiteIPList; }
		set { _WhiteIPList = value; }
	}


	[DataMember(Order = 4)]
	public string ShareName
	{
		get { return _sharename; }
		set { _sharename = value; }
	}

	[DataMember(Order = 5)]
	public DateTime CreateDate
	{
		get { return _created; }
		set { _created = value; }
	}

	[DataMember(Order = 6)]
	public DateTime Expiration
	{
		get { return _expire; }
		set { _expire = value; }
	}

	[DataMember(Order = 7)]
	public bool CanShare
	{
		get { return _canshare; }
		set { _canshare = value; }
	}

	[DataMember(Order = 7)]
	public bool CanShareRoot
	{
		get { return _canshareroot; }
		set { _canshareroot = value; }
	}

	[DataMember(Order = 8)]
	public bool DisableCache
	{
		get { return _disablecache; }
		set { _disablecache = value; }
	}

	/// <summary>
	/// Not a DataMember, so it never travels on the wire; a receiver using this type derives it
	/// from the received AllowDeny. For example, AllowDeny = false gives Owner = true.
	/// </summary>
	public bool Owner
	{
		get { return !_allowdeny; }
	}

	Guid _shareuid;
	bool _allowdeny;
	bool _canwrite;
	bool _canread;
	string _sharename;
	DateTime _created;
	DateTime _expire;
	bool _canshare;
	bool _disablecache = false;
	bool _canshareroot = true;
	bool _HideDenied = false;
	bool _DenyFolderCreation = false;
	string _WhiteIPList = "";
}

/// <summary>
/// Base members are written first, then DomainId and InplaceVer (both Order 7), PublisherId,
/// Config, Dir, and finally Subscribed before WebOnly (both Order 11). It declares no constructor,
/// so only the implicit parameterless one exists and the base copy constructor is not reachable
/// through it.
/// </summary>
[DataContract(Namespace = "")]
public class ShareForSys: ShareForUser
{
	[DataMember(Order = 7)]
	public Guid DomainId
	{
		get { return _domainid; }
		set { _domainid = value; }
	}

	[DataMember(Order = 8)]
	public Guid PublisherId
	{
		get { return _publisherid; }
		set { _publisherid = value; }
	}

	[DataMember(Order = 9)]
	public string Config
	{
		get { return _config; }
		set { _config = value; }
	}

	[DataMember(Order = 10)]
	public string Dir
	{
		get { return _dir; }
		set { _dir = value; }
	}

	[DataMember(Order = 11)]
	public bool Subscribed
	{
		get { return _subscribed; }
		set { _subscribed = value; }
	}
	[DataMember(Order = 11)]
	public bool WebOnly
	{
		get { return _WebOnly; }
		set { _WebOnly = value; }
	}

	/// <summary>
	/// Has no DataMember attribute, so it stays in the process that sets it and is dropped on
	/// serialization.
	/// </summary>
	public string DeleteDisplay { get; set; }// For App

	/// <summary>
	/// Declared after the Order 11 members but placed at Order 7, so on the wire it comes right
	/// after DomainId.
	/// </summary>
	[DataMember(Order = 7)]
	public bool InplaceVer 
	{
		get { return _InplaceVer; }
		set { _InplaceVer = value; }
	}
	bool _InplaceVer = false;

	Guid _domainid;
	Guid _publisherid;
	string _config;
	string _dir;
	bool _subscribed;
	bool _WebOnly;
}

/// <summary>
/// ShareList starts null and is written as a nil element when unset, so a receiver must handle a
/// missing list as well as an empty one; ShareForUserResult below behaves the same way.
/// </summary>
[DataContract(Namespace = "")]
public class ShareForSysResult : Result
{
	/// <summary>
	/// A network repsentation of an array of share objects.
	/// </summary>
	[DataMember(Order = 3)]
	public List<ShareForSys> ShareList
	{
		get { return _meta; }
		set { _meta = value; }
	}
	List<ShareForSys> _meta = null;

}

[DataContract(Namespace = "")]
public class ShareForUserResult : Result
{
	/// <summary>
	/// A network repsentation of an array of share objects.
	/// </summary>
	[DataMember(Order = 3)]
	public List<ShareForUser> ShareList
	{
		get { return _meta; }
		set { _meta = value; }
	}
	List<ShareForUser> _meta = null;

}


/// <summary>
/// SellToUsers is a public field, which the serializer treats like a property. It has no
/// initializer, so it is null until assigned.
/// </summary>
[DataContract(Namespace = "")]
public class ResellerSaleListResult : Result
{
	[DataMember(Order = 4)]
	public List<ResellerSale> SellToUsers;

}


/// <summary>
/// Guid members default to Guid.Empty and strings to empty. Each DateTime member captures the local
/// DateTime.Now when the object is built with new, so defaults differ between instances.
/// </summary>
[DataContract(Namespace = "")]
public class ResellerSale 
{
	[DataMember(Order = 1)]
	public Guid SaleId
	{
		get { return _SaleId; }
		set { _SaleId = value; }
	}

	[DataMember(Order = 2)]
	public Guid SellById
	{
		get { return _SellById; }
		set { _SellById = value; }

	}

	[DataMember(Order = 3)]
	public string ContractName
	{
		get { return _ContractName; }
		set { _ContractName = value; }
	}

	[DataMember(Order = 4)]
	public int UserPlan
	{
		get { return _UserPlan; }
		set { _UserPlan = value; }
	}

	[DataMember(Order = 5)]
	public int StoragePlan
	{
		get { return _StoragePlan; }
		set { _StoragePlan = value; }
	}

	[DataMember(Order = 6)]
	public string ProductType
	{
		get { return _ProductType; }
		set { _ProductType = value; }
	}

	[DataMember(Order = 7)]
	public string RecurringPeriod
	{
		get { return _RecurringPeriod; }
		set { _RecurringPeriod = value; }
	}

	[DataMember(Order = 8)]
	public DateTime NextPayDay
	{
		get { return _NextPayDay; }
		set { _NextPayDay = value; }
	}

	[DataMember(Order = 9)]
	public bool IsActive
	{
		get { return _IsActive; }
		set { _IsActive = value; }
	}


	[DataMember(Order = 10)]
	public DateTime CreateDate
	{
		get { return _CreateDate; }
		set { _CreateDate = value; }
	}

	[DataMember(Order = 11)]
	public string Memo
	{
		get { return _memo; }
		set { _memo = value; }
	}

	[DataMember(Order = 12)]
	public string SellToEmail
	{
		get { return _SellToEmail; }
		set { _SellToEmail = value; }
	}


	[DataMember(Order = 13)]
	public string SellToFirstName
	{
		get { return _SellToFirstName; }
		set { _SellToFirstName = value; }
	}

	[DataMember(Order = 14)]
	public string SellToLastName
	{
		get { return _SellToLastName; }
		set { _SellToLastName = value; }
	}

	/// <summary>
	/// The wire element name is the property name exactly as spelled here, so renaming the property
	/// changes the name both ends must agree on.
	/// </summary>
	[DataMember(Order = 15)]
	public DateTime ExipreTime
	{
		get { return _ExpireTime; }
		set { _ExpireTime = value; }
	}


	Guid _SaleId = Guid.Empty;
	Guid _SellById = Guid.Empty;
	string _ContractName = "";
    int _UserPlan = 0;
	int _StoragePlan = 0;
	string _ProductType = "";
	string _RecurringPeriod = "";
	DateTime _NextPayDay = DateTime.Now;
    bool _IsActive = false;
    DateTime _CreateDate = DateTime.Now;
    string _memo = "";

    string _SellToEmail = "";
    string _SellToFirstName = "";
    string _SellToLastName = "";
    DateTime _ExpireTime = DateTime.Now;
}

/// <summary>
/// Tags is a list of object, so each item is written with its runtime type. The serializer must
/// recognise that type, as it does primitives or declared known types, or serialization fails.
/// </summary>
[DataContract(Namespace = "")]
public class TagsResult : Result
{
	/// <summary>
	/// True if contains personal data, false or error otherwise
	/// </summary>
	[DataMember(Order = 4)]
	public bool ContainsPersonalData
	{
		get { return _ContainsPersonalData; }
		set { _ContainsPersonalData = value; }
	}

	[DataMember(Order = 5)]
	public List<object> Tags
	{
		get { return _Tags; }
		set { _Tags = value; }
	}
	List<object> _Tags = new List<object>();

	bool _ContainsPersonalData = false;

}

/// <summary>
/// Class for Getting File Info
/// </summary>
[DataContract(Namespace = "")]
public class FileMoreInfo : Result
{

	/// <summary>
	/// IsFolder, LastModified and LastUpload are strings, so their format is whatever the producer
	/// writes and any parsing falls to the reader. For objects built with new, Lock starts null
	/// while Tags, Comments and ACLList start as empty lists.
	/// </summary>
	[DataMember(Order = 4)]
	public string FileName
	{
		get { return _filename; }
		set { _filename = value; }
	}

	[DataMember(Order = 5)]
	public string FullPath
	{
		get { return _fullpath; }
		set { _fullpath = value; }
	}

	[DataMember(Order = 6)]
	public string IsFolder
	{
		get { return _isfolder; }
		set { _isfolder = value; }
	}


	[DataMember(Order = 7)]
	public Int64 Size
	{
		get { return _size; }
		set { _size = value; }
	}


	[DataMember(Order = 8)]
	public string LastModified
	{
		get { return _lastmodified; }
		set { _lastmodified = value; }
	}

	[DataMember(Order = 9)]
	public string LastUpload
	{
		get { return _lastupload; }
		set { _lastupload = value; }
	}

	[DataMember(Order = 10)]
	public LockInfo Lock
	{
		get { return _lock; }
		set { _lock = value; }
	}

	[DataMember(Order = 11)]
	public string Description
	{
		get { return _description; }
		set { _description = value; }
	}

	[DataMember(Order = 12)]
	public bool ContainsPersonalData
	{
		get { return _containspersonaldata; }
		set { _containspersonaldata = value; }
	}

	[DataMember(Order = 13)]
	public List<object> Tags
	{
		get { return _tags; }
		set { _tags = value; }
	}


	[DataMember(Order = 14)]
	public List<Comments> Comments
	{
		get { return _comments; }
		set { _comments = value; }
	}
	

	[DataMember(Order = 15)]
	public bool HasPublicUri
	{
		get { return _haspublicuri; }
		set { _haspublicuri = value; }
	}

	[DataMember(Order = 16)]
	public string PublicUri
	{
		get { return _publicuri; }
		set { _publicuri = value; }
	}

	[DataMember(Order = 17)]
	public bool PublicUriEnabled
	{
		get { return _publicurienabled; }
		set { _publicurienabled = value; }
	}

	[DataMember(Order = 18)]
	public List<PeerShareACL> ACLList
	{
		get { return _acllist; }
		set { _acllist = value; }
	}

	string _filename = "";
	string _fullpath = "";
	string _isfolder = "";
	Int64 _size = 0;
	string _lastmodified = "";
	string _lastupload = "";
	LockInfo _lock = null;
	string _description = "";
	List<object> _tags = new List<object>();
	bool _containspersonaldata = false;
	List<Comments> _comments = new List<Comments>();
	bool _haspublicuri = false;
	string _publicuri = "";
	bool _publicurienabled = false;
	List<PeerShareACL> _acllist = new List<PeerShareACL>();
}
/// <summary>
/// Class for defining user file comments
/// </summary>
[DataContract(Namespace = "")]
public class Comments
{
	/// <summary>
	/// A comment
	/// </summary>
	[DataMember(Order = 1)]
	public string Comment
	{
		get { return _comment; }
		set { _comment = value; }
	}

	/// <summary>
	/// Person who commented
	/// </summary>
	[DataMember(Order = 2)]
	public string User
	{
		get { return _user; }
		set { _user = value; }
	}

	/// <summary>
	/// Date time of comment using "G"
	/// </summary>
	[DataMember(Order = 3)]
	public string Time
	{
		// The time travels as preformatted text, so serialization applies no time-zone conversion
		// to it.
		get { return _time; }
		set { _time = value; }
	}

	string _comment = "";
	string _user = "";
	string _time = "";
}
/// <summary>
/// Class for implementing a lock.  
/// </summary>
[DataContract(Namespace = "")]
public class LockInfo
{
	/// <summary>
	/// The UserName returned by lock.
	/// </summary>
	[DataMember(Order = 1)]
	public string UserName
	{
		get { return _username; }
		set { _username = value; }
	}

	/// <summary>
	/// The HostName returned by lock.
	/// </summary>
	[DataMember(Order = 2)]
	public string HostName
	{
		get { return _hostname; }
		set { _hostname = value; }
	}

	string _username = "";
	string _hostname = "";

}

/// <summary>
/// Order 2 is unused here. Its
/// members follow the Order values after the Result base members.
/// </summary>
[DataContract(Namespace = "")]
public class Group: Result
{
	/// <summary>
	/// Email and UPN start null while Users starts as an empty list, so for a group built with new,
	/// only Email and UPN need null checks.
	/// </summary>
	private string _groupName;
	private string _groupId;
	private string _sid;        // for ad groups

	[DataMember(Order = 0)]
	public string GroupId
	{
		get { return _groupId; }
		set { _groupId = value; }
	}

	[DataMember(Order = 1)]
	public string GroupName
	{
		get { return _groupName; }
		set { _groupName = value; }
	}

	[DataMember(Order = 3)]
	public string Sid
	{
		get { return _sid; }
		set { _sid = value; }
	}

	[DataMember(Order = 4)]
	public bool IsAdGroup
	{
		get { return _isadGroup; }
		set { _isadGroup = value; }
	}

	[DataMember(Order = 5)]
	public string Email
	{
		get { return _email; }
		set { _email = value; }
	}

	[DataMember(Order = 6)]
	public string UPN
	{
		get { return _upn; }
		set { _upn = value; }
	}

	[DataMember(Order = 7)]
	public List<UserShortInfo> Users
	{
		get { return _users; }
		set { _users = value; }
	}

	private bool _isadGroup = false;
	private string _email = null;
	private string _upn = null;
	private List<UserShortInfo> _users = new List<UserShortInfo>();

}

[DataContract(Namespace = "")]
public class UserShortInfo
{
	/// <summary>
	/// UserGuid is a string rather than a Guid, so no format is checked when it is set or
	/// serialized.
	/// </summary>
	private string _userguid;
	private string _email;
	private string _fullname;
	
	[DataMember(Order = 1)]
	public string UserGuid
	{
		get { return _userguid; }
		set { _userguid = value; }
	}

	[DataMember(Order = 2)]
	public string Email
	{
		get { return _email; }
		set { _email = value; }
	}

	[DataMember(Order = 3)]
	public string FullName
	{
		get { return _fullname; }
		set { _fullname = value; }
	}
}

/// <summary>
/// Carries no DataContract attribute. Every member is a public string field that starts null, and
/// nothing here parses or validates the values.
/// </summary>
public class UserBillingInfo
{
	public string STATUS = null;
	public string NEXTPAYMENT = null;
	public string AMT = null;
	public string PAYPERIOD = null;

	public string PROFILENAME = null; 
}
/// <summary>
/// Like EncryptedMessage below, all dates are strings that start null, so comparing SentDate,
/// ReadDate or ExpirationDate needs parsing first.
/// </summary>
public class EncryptedMessageTicket
{
	public string SenderUserID = null;
	public string FromEmail = null;
	public string ToEmail = null;
	public string RecipientPassword = null;
	public string SentDate = null;
	public string ReadDate = null;
}
public class EncryptedMessage
{
	public string MessageID = null;
	public string FromEmail = null;
	public string ToEmail = null;
	public string Subject = null;

	public string Message = null;
	public string SentDate = null;
	public string ExpirationDate = null;
	public string ReadDate = null;

}


/// <summary>
/// Each property reads and writes one public m_ field, so a change made through either the property
/// or the field shows in both. Every value starts null.
/// </summary>
public class TallanorCloudZone
{
	public string NameSpaceEndPoint
	{
		get
		{
			return m_NameSpace;
		}

		set
		{
			m_NameSpace = value;

		}
	}

	public string ZoneName
	{
		get
		{
			return m_ZoneName;
		}

		set
		{
			m_ZoneName = value;
		}
	}

	public string Portal
	{
		get
		{
			return m_Portal;
		}

		set
		{
			m_Portal = value;
		}
	}

	public string Dns
	{
		get
		{
			return m_Dns;
		}

		set
		{
			m_Dns = value;
		}
	}

	public string m_NameSpace = null;
	public string m_ZoneName = null;
	public string m_Portal = null;
	public string m_Dns = null;
}






/// <summary>
/// Public fields with no initializers, so every member is null until set. Nothing here keeps guid
/// and id consistent.
/// </summary>
public class GramUser
{
	public string email;
	public string firstName;
	public string lastName;
	public string accountState;
	public string accountType;
	public string country;
	public string guid;
	public string id;
	public string postalCode;
}


/// <summary>
/// Class for implementing the FileExt / Mime converter
/// </summary>
public class MimeType
{

	static Dictionary<string, string> MimeTypeTable = new Dictionary<string, string>();
	private static void InitTable()
	{

	}

	/// <summary>
	/// Returns null when filename is null, ends in '/', has no matching registry key, or the key
	/// lacks a non-empty string Content Type. For example, 'web/styles/a.CSS' keeps 'a.CSS',
	/// becomes '.css' and opens HKEY_CLASSES_ROOT\.css to read its Content Type. Results depend on
	/// the host machine's registry.
	/// </summary>
	public static string GetMimeType(string filename)
	{
		if (filename == null)
			return null;

		//// take care of browser/user.axd/local/etc/styles/cmdstyles.css
		int i = filename.LastIndexOf('/');
		if (i >= 0)
		{
			// i + 2 is the length needed for at least one character after the last '/'. For
			// example, 'a/b/' has length 4 and i = 3, so 4 < 5 and the method returns null.
			if (filename.Length < i + 2)
			{
				return null;
			}
			filename = filename.Substring(i + 1);
		}

		string ret = null;

		// The extension keeps its leading dot, matching how HKEY_CLASSES_ROOT names extension keys
		// such as '.txt'.
		string ext = System.IO.Path.GetExtension(filename).ToLower();
		{
			Microsoft.Win32.RegistryKey regKey;
			regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext);

			if (regKey != null)
			{
				// The 'as string' test turns a missing value, or one of non-string registry type,
				// into a null result instead of calling ToString on it.
				if (!string.IsNullOrEmpty(regKey.GetValue("Content Type") as string))
				{
					ret = regKey.GetValue("Content Type").ToString();
				}
			}
		}

		return ret;
	}
}
}
namespace VelteZo {
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;

/// <summary>
/// SessionMode.NotAllowed makes every call independent: the contract cannot be used on a binding
/// that requires a session.
/// </summary>
[ServiceContract(SessionMode = SessionMode.NotAllowed)]
public interface IStorageService
{

	[OperationContract]
    string HelloWorld();

	[OperationContract]
	string Echo(string value, bool folder);

	[OperationContract]
	user.DirResult Dir(string path, bool folderonly);

	/// <summary>
	/// Each Json-prefixed operation repeats the parameters and result type of its plain
	/// counterpart. Each pair is two separate operations, so changing one signature leaves the
	/// other untouched.
	/// </summary>
	[OperationContract]
	user.DirResult JsonDir(string path, bool folderonly);


    [OperationContract]
    user.Result MkDir(string path);

    [OperationContract]
    user.Result JsonMkDir(string path);


    [OperationContract]
    user.Result RmDir(string path);

    [OperationContract]
    user.Result JsonRmDir(string path);


	
	[OperationContract]
	user.Result DeleteFile(string path);

    [OperationContract]
    user.Result JsonDeleteFile(string path);


	/// <summary>
	/// Returning Stream lets WCF send the file body as a stream when the binding uses streamed
	/// transfer, rather than buffering it into one message.
	/// </summary>
	[OperationContract]
    Stream DownloadFile(string path);

	[OperationContract]
    user.DownloadResult CreateDownloadSession(string path);

    [OperationContract]
    user.DownloadResult JsonCreateDownloadSession(string path);

	[OperationContract]
    user.UploadResult UploadFile(string path, string useragent);

	[OperationContract]
    user.UploadResult CreateUploadSession(string path, string useragent);

    [OperationContract]
    user.UploadResult JsonCreateUploadSession(string path, string useragent);

	[OperationContract]
	user.Result Rename(string path, string name);

    [OperationContract]
    user.Result JsonRename(string path, string name);
	
	

	[OperationContract]
	user.BasicFileInfo GetBasicFileInfo(string path);

}

// This is updated interface
[ServiceContract(SessionMode = SessionMode.NotAllowed)]
public interface IStorageService2: IStorageService
{
	/// <summary>
	/// An endpoint on this contract exposes every IStorageService operation plus MoveFile,
	/// GetStoragePluginInfo and MoveFolderFiles.
	/// </summary>
	[OperationContract]
	user.Result MoveFile(string File);

	[OperationContract]
	user.StoragePluginInfo GetStoragePluginInfo();

	[OperationContract]
	user.Result MoveFolderFiles(string Folder);

}
}
namespace user {
/// <summary>
/// Members have no explicit values, so each takes its position from zero: Publish_Team_Folder is 0,
/// Edit_Team_Folder is 1, and so on. Inserting, removing or reordering members renumbers all later
/// ones, so a stored numeric value would then name a different action.
/// </summary>
public enum AuditAction
{
    Publish_Team_Folder,
    Edit_Team_Folder,
    Add_Guest_User,
    Resend_Share_Email,
    Stop_Sharing,
    Start_Sharing,
    Add_User,
    Add_Group,
    Edit_Group,
    Delete_Group,
    Edit_Delegate_Admin_List,
    Edit_Share,
    Unpublish_Team_Folder,
    Delete_User,
    Delete_Guest_User,
    Create_Versioned_Folder,
    Attach_Cloud_Storage,
    Attach_Local_Storage,
    Enable_Public_Link,
    Disable_Public_Link,
    Login_Failed,
    Client_Login_Failed,
    add_whitelist_entry,
    delete_whitelist_entry,
    ad_setting_change,
    add_nocache_user,
    delete_nocache_user,
    download_share_file,
    Login_Success,
    Client_Login_Success,
    Attach_Storage,
    Detach_Storage,
    Sop_Sync,
    Add_Role,
    Edit_Role,
    Delete_Role,
    Export_Roles,
    Import_Roles,
    Purge_Expired_Share,
    Create_Request_File_Link,
    Update_Request_File_Link,
    Send_Request_File_Email,
    Delete_Request_File_Link,
    account_suspened,
    Purge_User_Storage,
    Partner_Created,
    Partner_Page_Vsist,
    Partner_Purchase_Recurring_Lic,
    Partner_Enable_Cluster_Backup,
    Partner_Purchase_Unlimited_Lic,
    Partner_Purchase_Enable_Cloudbackup,
    Partner_Download_Package,
    Password_Changed,
    user_ad_email_changed,
    Reseller_Created,
    Reseller_Disabled,
    Reseller_Enabled,
    Reseller_Updated,
    Partner_Purchase_Hosted_User_Lic,
    Partner_Purchase_Hosted_Storage,
    Partner_Hosted_Created,
    Partner_Anchor_migrated,
    Partner_Purchase_Installation,
    Partner_Purchase_Service,
    Partner_Cancel_Service,
    Agent_Delete_Service,
    Agent_Update_Service,
    Register_Cluster,
    UnRegister_Cluster,
    Partner_Assign_Cluster_License,
    Partner_Create_User,
    Partner_Edit_User,
    Partner_Delete_User,
    Partner_Disable_User,
    Partner_Enable_User,
    Partner_Create_Customer,
    Partner_Edit_Customer,
    Partner_Customer_Signup,
    Partner_Delete_Customer,
    Partner_Enable_Customer,
    Partner_Disable_Customer,
    device_disabled,
    Partner_Purchase_Hosted_User_Lic_UPGRADE,
    add_tenant,
    edit_tenant_plan,
    edit_tenant_access_ctrl,
    edit_tenant_admin,
    edit_tenant_branding,
    manage_tenant,
    delete_tenant,
    suspend_tenant,
    suspend_user,
    resume_tenant,
    resume_user,
    edit_cluster_admin,
    worker_node_mgr,
    client_ver_mgr,
    cluster_settings,
    cluster_storage_mgr,
    group_policy,
    migrate_share,
    add_proxied_group,
    create_support_session,
    enter_support_session,
    device_force_signout,
    backup_run,
    backup_start,
    backup_stop,
    backup_task_run,
    pre_purge_notification,
    partner_register_trace,
    disable_versioning,
    enable_versioning,
    sent_encrypted_message,
    read_encrypted_message,
    deleted_encrypted_message_receipt,
    deleted_encrypted_message,
    edit_perm_failed,
    edit_perm,
    ransomeware_alert_download,
    ransomeware_alert_change,
    ransomeware_protection_set,
    ransomeware_protection_disable,
    two_factor_auth_failure,
    two_factor_auth_success,
    delete_hosted_by_scan,
    AssignUsage,
    FolderPurged,
    FolderToBePurged,
    PartnerAction,
    RansomewareDetectedDownload,
    RansomewareDetectedUpload,
    SendCloudBackup
}
}
namespace user {
/// <summary>
/// Implicit values run from pending = 0 to all = 5. all is an ordinary member, so the type itself
/// does not keep it apart from real statuses.
/// </summary>
public enum BrandingTaskStatus
{
    pending,
    processing,
    completed,
    failed,
    unknown,
    all
}
}
namespace user {
/// <summary>
/// Likewise android = 0 through all = 5; inserting a member before all shifts its number.
/// </summary>
public enum BrandingTaskType
{
    android,
    ios,
    mac,
    windows,
    serveragent,
    all
}
}
namespace user {
/// <summary>
/// FolderScan = 0, FullScan = 1, Sleeping = 2, FullScanStartOnce = 3; the trailing comma is legal
/// C# and adds no member.
/// </summary>
public enum CurrentStage
{
    FolderScan,
    FullScan,
    Sleeping,
    FullScanStartOnce,
}
}
