/*
 * Defines the data contracts for downloads, storage quota changes, peer shares, and share and
 * folder access lists. Most are plain property bags whose DataMember attributes decide which
 * members DataContractSerializer writes and in what sequence. DownloadResult and the two quota
 * result classes extend Result, Share and ShareACL extend JsonBasicObject, and PeerShareReceived
 * extends PeerShareACL, so it carries all of that class's members. PeerShare, PeerShareACL and
 * PeerShareReceived hold expiry as a DateTime but exchange it as a UTC string through a separate
 * property that parses input back leniently. Defining TRACE here makes the Trace.WriteLine calls
 * in those expiry setters compile into this file.
 */
#define TRACE

namespace user
{
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;


/// <summary>
/// The result of a download request: HTTP status, description, URL, header and meta name/value
/// lists, and per-session strings and ids. DataContractSerializer writes UserId and DomainId first,
/// because they have no Order. Para and Meta (Order 3 and 4) come next, even though they are
/// declared later than StatusCode, StatusDescription and Url (10 to 12). The five Order 25 strings
/// are written last, in alphabetical order among themselves.
/// </summary>
[DataContract( Namespace = "" )]
public class DownloadResult : Result
{
    [DataMember(Order = 10)]
    public System.Net.HttpStatusCode StatusCode
    {
        get
        {
            return _code;
        }
        set
        {
            _code = value;
        }
    }

    [DataMember(Order = 11)]
    public String StatusDescription
    {
        get 
        { 
            return _description;
        }
        set
        { 
            _description = value;
        }
    }

    [DataMember(Order = 12)]
    public String Url
    {
        get
        {
            return _url;
        }
        set
        {
            _url = value;
        }
    }

    /// <summary>
    /// The cmdlets' download session (JSON): the base members and the session's Url.
    /// </summary>
    public override void FromJson(System.Collections.Generic.Dictionary<string, object> JsonObj)
    {
        base.FromJson(JsonObj);
        object url;
        // An absent Url key leaves Url as it was. A value that is not a string sets Url to null
        // through the as cast. Url is the only member of this class read here.
        if (JsonObj.TryGetValue("Url", out url))
            Url = url as string;
    }

    /// <summary>
    /// Para exposes the header list that AddHeader fills. It stays null until AddHeader runs or a
    /// caller assigns it, so readers must check for null.
    /// </summary>
    [DataMember(Order=3)]
    public System.Collections.Generic.List<NamedValue> Para
    {
        get
        {
            return _headers;
        }
        set
        {
            _headers = value;
        }
    }

    /// <summary>
    /// Meta is never created by this class, so it stays null unless a caller assigns it.
    /// </summary>
    [DataMember(Order=4)]
    public System.Collections.Generic.List<NamedValue> Meta
    {
        get
        {
            return _meta;
        }
        set 
        { 
            _meta = value;
        }
    }

    [DataMember(Order = 25)]
    public string DAREPwd
    {
        get
        {
            return _DAREPwd;
        }
        set
        {
            _DAREPwd = value;
        }
    }

    [DataMember(Order = 25)]
    public string SessionKey
    {
        get
        {
            return _SessionKey;
        }
        set
        {
            _SessionKey = value;
        }
    }

    [DataMember(Order = 25)]
    public string EmailUser
    {
        get
        {
            return _emailUser;
        }
        set
        {
            _emailUser = value;
        }
    }

    [DataMember(Order = 25)]
    public string DownloadUser
    {
        get
        {
            return _downloadUser;
        }
        set
        {
            _downloadUser = value;
        }
    }

    [DataMember(Order = 25)]
    public string EmailFile
    {
        get
        {
            return _emailFile;
        }
        set
        {
            _emailFile = value;
        }
    }

    [DataMember]
    public Guid UserId
    {
        get
        {
            return _userId;
        }
        set
        {
            _userId = value;
        }
    }

    [DataMember]
    public Guid DomainId
    {
        get
        {
            return _domainId;
        }
        set
        {
            _domainId = value;
        }
    }

    /// <summary>
    /// These strings start empty rather than null, and the Guids start as Guid.Empty, so a newly
    /// built result serializes those values unless callers change them.
    /// </summary>
    private string _DAREPwd = "";
    private string _SessionKey = "";
    private string _emailUser = "";
    private string _downloadUser = "";
    private string _emailFile = "";
    private Guid _userId = Guid.Empty;
    private Guid _domainId = Guid.Empty;

    /// <summary>
    /// StatusCode is set to OK explicitly because the field's default would be zero, not OK.
    /// Description, URL and the header list are set to null, so Para stays null until AddHeader
    /// builds it.
    /// </summary>
    public DownloadResult() : base()
	{
        _code = System.Net.HttpStatusCode.OK;
        _description = null;
        _url = null;
        _headers = null;
	}


    /// <summary>
    /// Appends one name/value pair to the Para list and creates the list on first use. Duplicate
    /// names are kept as separate entries. The pair is built before the lock, and only the null
    /// check and list creation run inside the lock.
    /// </summary>
    public void AddHeader(String name, String value)
    {
        NamedValue nv = new NamedValue();
        nv.Name = name;
        nv.Value = value;

        lock (this)
        {
            if( _headers == null )
            {
                _headers = new System.Collections.Generic.List<NamedValue>();
            }
        }

        _headers.Add(nv);
    }

    /// <summary>
    /// These fields have no initializers; the constructor gives the first four their starting
    /// values, and _meta keeps its default of null.
    /// </summary>
    System.Net.HttpStatusCode _code;
    String _description;
    String _url;
    System.Collections.Generic.List<NamedValue> _headers;
    System.Collections.Generic.List<NamedValue> _meta;
}



/// <summary>
/// Carries a list of Guids. The list starts empty, so readers see zero items rather than null
/// unless a caller assigns null through the setter.
/// </summary>
public class QuotaGuidsResult : Result
{
    private System.Collections.Generic.List<System.Guid> _guids = 
        new System.Collections.Generic.List<System.Guid>();

    public System.Collections.Generic.List<System.Guid> Guids
    {
        get
        {
            return _guids;
        }
        set
        {
            _guids = value;
        }
    }
}


/// <summary>
/// Groups quota activity records together with a DeltaSize value. Activities starts as an empty
/// list. DeltaSize is whatever the caller sets; nothing in this class computes it from the records.
/// </summary>
public class QuotaActivityResult : Result
{
    private System.Collections.Generic.List<user.QuotaActivity> _activities = 
        new System.Collections.Generic.List<user.QuotaActivity>();

    public System.Collections.Generic.List<user.QuotaActivity> Activities
    {
        get
        {
            return _activities;
        }
        set
        {
            _activities = value;
        }
    }

    private long _delta;

    public long DeltaSize
    {
        get
        {
            return _delta;
        }
        set
        {
            _delta = value;
        }
    }
}



/// <summary>
/// One size change at a path for a user: the size and time before the change (OldSize, OldSizeDate)
/// and after it (NewSize, NewSizeDate). The class stores both ends but not the difference; for
/// example, a change from 1500 to 4000 would be 2500 only if a caller subtracts. Each member has a
/// distinct Order, so members serialize in the order they are declared.
/// </summary>
[DataContract( Namespace = "" )]
public class QuotaActivity
{
    [DataMember(Order=0)]
    public System.Guid UserGuid
    {
        get
        {
            return _guid;
        }
        set
        {
            _guid = value;
        }
    }

    [DataMember(Order=1)]
    public string Path
    {
        get
        {
            return _path;
        }
        set
        {
            _path = value;
        }
    }

    [DataMember(Order = 2)]
    public long OldSize
    {
        get
        {
            return _oldsize;
        }
        set
        {
            _oldsize = value;
        }
    }

    [DataMember(Order=3)]
    public System.DateTime OldSizeDate
    {
        get
        {
            return _oldsizedate;
        }
        set
        {
            _oldsizedate = value;
        }
    }

    [DataMember(Order=4)]
    public long NewSize
    {
        get
        {
            return _newsize;
        }
        set
        {
            _newsize = value;
        }
    }

    [DataMember(Order=5)]
    public System.DateTime NewSizeDate
    {
        get
        {
            return _newsizedate;
        }
        set
        {
            _newsizedate = value;
        }
    }


    /// <summary>
    /// Until set, these hold Guid.Empty, a null path, zero sizes and DateTime.MinValue.
    /// </summary>
    private System.Guid _guid;
    private String _path;
    private Int64 _oldsize;
    private Int64 _newsize;
    private DateTime _oldsizedate;
    private DateTime _newsizedate;


}


/// <summary>
/// A share published by one owner, with its name, location, directory flag, creation and expiry
/// times, memo, password, and public-URL and file-request flags. Only members marked DataMember
/// belong to the data contract, so DisplayType, ShareId, UserToken, LocationId, DisplayPath and
/// FileSize are left out. OwnerUid reads and writes the field _publisher.
/// </summary>
[DataContract(Namespace = "")]
public class PeerShare
{
    private System.Guid _shareuid;
    private string _sharename;
    private System.Guid _publisher;
    private string _dir;
    private bool _isdir;
    private System.DateTime _created;

    [DataMember(Order = 0)]
    public System.Guid ShareUid
    {
        get { return _shareuid; }
        set { _shareuid = value; }
    }

    [DataMember(Order = 1)]
    public string ShareName
    {
        get { return _sharename; }
        set { _sharename = value; }
    }

    [DataMember(Order = 2)]
    public System.Guid OwnerUid
    {
        get { return _publisher; }
        set { _publisher = value; }
    }

    [DataMember(Order = 3)]
    public string PathLocation
    {
        get { return _dir; }
        set { _dir = value; }
    }

    [DataMember(Order = 4)]
    public bool IsDir
    {
        get { return _isdir; }
        set { _isdir = value; }
    }

    [DataMember(Order = 5)]
    public System.DateTime CreateTime
    {
        get { return _created; }
        set { _created = value; }
    }

    /// <summary>
    /// _expire holds the expiry as a DateTime. XmlIgnore keeps it out of XmlSerializer output, and
    /// without DataMember it is outside the data contract as well, so ExpireTime is its only
    /// serialized form.
    /// </summary>
    [XmlIgnore]
    public System.DateTime _expire { get; set; }

    [DataMember(Order = 6)]
    public string ExpireTime
    {
        // Converts to UTC and formats with the "u" pattern: year-month-day, a space,
        // hour:minute:second, then Z. ToUniversalTime treats a value of Unspecified kind, such as
        // the default, as local time, so the output for such values depends on the machine's time
        // zone.
        get
        {
            DateTime dt = _expire;
            dt = dt.ToUniversalTime();
            return dt.ToString("u");
        }
        set
        {
            // Null input sets the expiry to the current local time rather than leaving the
            // previous value, so a missing value becomes the moment of assignment.
            if (value == null)
            {
                _expire = DateTime.Now;
            }
            else
            {
                try
                {
                    // DateTime.Parse uses the current culture. A string ending in Z, as the getter
                    // produces, parses back to local time, so a get followed by a set keeps the
                    // same instant to the second.
                    _expire = System.DateTime.Parse(value);
                }
                catch (Exception ee)
                {
                    // Unparsable input is only traced, never rethrown, and the expiry falls back
                    // to the current local time, the same as for null.
                    Trace.WriteLine(ee.Message);
                    _expire = DateTime.Now;
                }
            }
        }
    }

    /// <summary>
    /// Memo starts empty here, so it is null only if a caller assigns null.
    /// </summary>
    private string _memo = "";

    [DataMember(Order = 7)]
    public string Memo
    {
        get { return _memo; }
        set { _memo = value; }
    }

    private string _password;

    [DataMember(Order = 8)]
    public string Password
    {
        get { return _password; }
        set { _password = value; }
    }

    private bool _isPublic = false;

    [DataMember(Order = 9)]
    public bool IsPublicUrl
    {
        get { return _isPublic; }
        set { _isPublic = value; }
    }

    private bool _isFileRequest = false;

    /// <summary>
    /// IsFileRequest and IsPublicUrl share Order 9, so the serializer writes them alphabetically:
    /// IsFileRequest first.
    /// </summary>
    [DataMember(Order = 9)]
    public bool IsFileRequest
    {
        get { return _isFileRequest; }
        set { _isFileRequest = value; }
    }

    public string DisplayType { get; set; }

    public string ShareId { get; set; }

    public string UserToken { get; set; }

    public string LocationId { get; set; }

    public string DisplayPath { get; set; }

    public long FileSize { get; set; }

}

/// <summary>
/// A configured share and its settings: identity, publisher, location, dates, domain, feature
/// flags, permission-sync target, quota figures and display strings. By default, CIFS access,
/// sharing, sharing of the root and editing are on, and the other flags are off. The members
/// sharing Order 7 are written alphabetically among themselves. UNC, HostId, Quota, Used, Desc and
/// the display and style strings have no DataMember and are outside the data contract.
/// </summary>
[DataContract(Namespace = "")]
public class Share : JsonBasicObject
{
    private System.Guid _shareuid;

    [DataMember(Order = 0)]
    public System.Guid ShareUid
    {
        get { return _shareuid; }
        set { _shareuid = value; }
    }

    private string _sharename;

    [DataMember(Order = 1)]
    public string ShareName
    {
        get { return _sharename; }
        set { _sharename = value; }
    }

    private System.Guid _publisher;

    [DataMember(Order = 2)]
    public System.Guid Publisher
    {
        get { return _publisher; }
        set { _publisher = value; }
    }

    private string _dir;

    [DataMember(Order = 3)]
    public string DirLocation
    {
        get { return _dir; }
        set { _dir = value; }
    }

    private System.DateTime _created;

    [DataMember(Order = 4)]
    public System.DateTime CreateTime
    {
        get { return _created; }
        set { _created = value; }
    }

    private System.DateTime _expire;

    /// <summary>
    /// Unlike PeerShare, this expiry is serialized directly as a DateTime, with no string
    /// conversion or fallback.
    /// </summary>
    [DataMember(Order = 5)]
    public System.DateTime ExpireTime
    {
        get { return _expire; }
        set { _expire = value; }
    }

    private System.Guid _domainid;

    [DataMember(Order = 6)]
    public System.Guid DomainId
    {
        get { return _domainid; }
        set { _domainid = value; }
    }

    private bool _EnableCifs = true;

    [DataMember(Order = 7)]
    public bool EnableCifs
    {
        get { return _EnableCifs; }
        set { _EnableCifs = value; }
    }

    private bool _EnableSharing = true;

    [DataMember(Order = 7)]
    public bool EnableSharing
    {
        get { return _EnableSharing; }
        set { _EnableSharing = value; }
    }

    private bool _EnableSharingRoot = true;

    [DataMember(Order = 7)]
    public bool EnableSharingRoot
    {
        get { return _EnableSharingRoot; }
        set { _EnableSharingRoot = value; }
    }

    private bool _DisableCache = false;

    [DataMember(Order = 7)]
    public bool DisableCache
    {
        get { return _DisableCache; }
        set { _DisableCache = value; }
    }

    private bool _Webonly = false;

    [DataMember(Order = 7)]
    public bool WebOnly
    {
        get { return _Webonly; }
        set { _Webonly = value; }
    }

    private string _unc = "";

    public string UNC
    {
        get { return _unc; }
        set { _unc = value; }
    }

    private string _hostid = "";

    public string HostId
    {
        get { return _hostid; }
        set { _hostid = value; }
    }

    /// <summary>
    /// Quota and Used start at zero. DisplayQuota and DisplayUsed are separate strings set by
    /// callers; nothing here formats them from these numbers.
    /// </summary>
    private long _quota = 0;

    public long Quota
    {
        get { return _quota; }
        set { _quota = value; }
    }

    private long _used = 0;

    public long Used
    {
        get { return _used; }
        set { _used = value; }
    }


    public string DisplayQuota { get; set; }
    public string DisplayUsed { get; set; }


    private bool _CanEdit = true;
    [DataMember(Order = 7)]
    public bool CanEdit
    {
        get { return _CanEdit; }
        set { _CanEdit = value; }
    }

    private bool _HideDenied = false;
    [DataMember(Order = 7)]
    public bool HideDenied
    {
        get { return _HideDenied; }
        set { _HideDenied = value; }
    }

    private bool _DenyFolderCreation = false;
    [DataMember(Order = 7)]
    public bool DenyFolderCreation
    {
        get { return _DenyFolderCreation; }
        set { _DenyFolderCreation = value; }
    }

    /// <summary>
    /// WhiteIPList is kept as one string, stored exactly as given; this class does not split or
    /// check it.
    /// </summary>
    private string _WhiteIPList = "";
    [DataMember(Order = 7)]
    public string WhiteIPList
    {
        get { return _WhiteIPList; }
        set { _WhiteIPList = value; }
    }

    private string _desc = "";

    public string Desc
    {
        get { return _desc; }
        set { _desc = value; }
    }

    private bool _SyncPerm = false;
    [DataMember(Order = 7)]
    public bool SyncPerm
    {
        get { return _SyncPerm; }
        set { _SyncPerm = value; }
    }

    private string _SyncPermHost = "";
    [DataMember(Order = 7)]
    public string SyncPermHost
    {
        get { return _SyncPermHost; }
        set { _SyncPermHost = value; }
    }

    private string _SyncPermLoc = "";
    [DataMember(Order = 7)]
    public string SyncPermLoc
    {
        get { return _SyncPermLoc; }
        set { _SyncPermLoc = value; }
    }

    private bool _ImportAllowedUser = false;
    [DataMember(Order = 7)]
    public bool ImportAllowedUser
    {
        get { return _ImportAllowedUser; }
        set { _ImportAllowedUser = value; }
    }

    private bool _InplaceVer = false;
    [DataMember(Order = 7)]
    public bool InplaceVer
    {
        get { return _InplaceVer; }
        set { _InplaceVer = value; }
    }

    public string SyncStyle { get; set; }
    public string ProStyle { get; set; }
    public string ProColor { get; set; }
    public string ProPer { get; set; }

    public string CloudRestoreDisplay { get; set; }
    public string LocalRestoreDisplay { get; set; }
    public string StorageIcon { get; set; }
    public bool CanRemoveStorage { get; set; }

    private string istyle = "";

    public string InfoStyle
    {
        get { return istyle; }
        set { istyle = value; }
    } 

}


/// <summary>
/// A share as a recipient sees it: the recipient's entry from PeerShareACL plus the share's own
/// name, path, times, memo, password, owner details and flags. DataContractSerializer writes the
/// base-class members first, then these from Order 9 upward. Expiry (_expire2 via ShareExpireTime)
/// and password (SharePassword) are kept separately from the base class's Expiration and Password.
/// </summary>
[DataContract(Namespace = "")]
public class PeerShareReceived : user.PeerShareACL
{

    private string _sharename;
    [DataMember(Order = 9)]
    public string ShareName
    {
        get { return _sharename; }
        set { _sharename = value; }
    }

    private string _dir;
    [DataMember(Order = 10)]
    public string PathLocation
    {
        get { return _dir; }
        set { _dir = value; }
    }

    private bool _isdir;
    [DataMember(Order = 11)]
    public bool IsDir
    {
        get { return _isdir; }
        set { _isdir = value; }
    }

    private System.DateTime _created;

    [DataMember(Order = 12)]
    public System.DateTime CreateTime
    {
        get { return _created; }
        set { _created = value; }
    }

    /// <summary>
    /// Same handling as PeerShare's expiry: hidden from XmlSerializer and exposed only through
    /// ShareExpireTime, which writes UTC "u" text and turns null or unparsable input into the
    /// current local time.
    /// </summary>
    [XmlIgnore]
    public System.DateTime _expire2 { get; set; }

    [DataMember(Order = 13)]
    public string ShareExpireTime
    {
        get
        {
            DateTime dt = _expire2;
            dt = dt.ToUniversalTime();
            return dt.ToString("u");
        }
        set
        {
            if (value == null)
            {
                _expire2 = DateTime.Now;
            }
            else
            {
                try
                {
                    _expire2 = System.DateTime.Parse(value);
                }
                catch (Exception ee)
                {
                    Trace.WriteLine(ee.Message);
                    _expire2 = DateTime.Now;
                }
            }
        }
    }

    /// <summary>
    /// Unlike PeerShare's memo, this one has no initializer and starts null.
    /// </summary>
    private string _memo;
    [DataMember(Order = 14)]
    public string Memo
    {
        get { return _memo; }
        set { _memo = value; }
    }

    private string _password2;
    [DataMember(Order = 15)]
    public string SharePassword
    {
        get { return _password2; }
        set { _password2 = value; }
    }

    private string _firstname;
    [DataMember(Order = 16)]
    public string FirstName
    {
        get { return _firstname; }
        set { _firstname = value; }
    }

    private string _lastname;
    [DataMember(Order = 17)]
    public string LastName
    {
        get { return _lastname; }
        set { _lastname = value; }
    }

    private string _owneremail;
    [DataMember(Order = 18)]
    public string OwnerEmail
    {
        get { return _owneremail; }
        set { _owneremail = value; }
    }

    private System.Guid _owneruid;
    [DataMember(Order = 19)]
    public System.Guid OwnerUid
    {
        get { return _owneruid; }
        set { _owneruid = value; }
    }

    private bool _shareexpired;
    /// <summary>
    /// ShareExpired is a stored flag set by callers, not computed from _expire2. It shares Order 19
    /// with OwnerUid, which is written first alphabetically.
    /// </summary>
    [DataMember(Order = 19)]
    public bool ShareExpired
    {
        get { return _shareexpired; }
        set { _shareexpired = value; }
    }

    private long _filesize;
    [DataMember(Order = 20)]
    public long FileSize
    {
        get { return _filesize; }
        set { _filesize = value; }
    }

    private bool _webOnly = false;

    [DataMember(Order = 21)]
    public bool WebOnly
    {
        get { return _webOnly; }
        set { _webOnly = value; }
    }

    /// <summary>
    /// OneLevel and WebOnly share Order 21, so OneLevel is written before WebOnly.
    /// </summary>
    private bool _OneLevel = false;
    [DataMember(Order = 21)]
    public bool OneLevel
    {
        get { return _OneLevel; }
        set { _OneLevel = value; }
    }
}


/// <summary>
/// One recipient's access to a peer share: the entry key, the share, the recipient's email,
/// read/write/delete flags, password, expiry, public link and notification flags. Expiration uses
/// the same UTC string handling as PeerShare.ExpireTime. CreateTime, Creator, Perm and the trailing
/// display strings have no DataMember and stay outside the data contract.
/// </summary>
[DataContract(Namespace = "")]
public class PeerShareACL
{
    private System.Guid _pkid;
    private System.Guid _shareuid;
    private string _useremail;
    private bool _canwrite;
    private bool _canread;
    private bool _candelete;
    private string _password;
    private string _publiclink;
    private bool _mineexpired;
    private string displayexpiretime;

    [DataMember(Order = 0)]
    public System.Guid PkId
    {
        get { return _pkid; }
        set { _pkid = value; }
    }

    [DataMember(Order = 1)]
    public System.Guid ShareUid
    {
        get { return _shareuid; }
        set { _shareuid = value; }
    }

    [DataMember(Order = 2)]
    public string UserEmail
    {
        get { return _useremail; }
        set { _useremail = value; }
    }

    [DataMember(Order = 3)]
    public bool CanWrite
    {
        get { return _canwrite; }
        set { _canwrite = value; }
    }

    [DataMember(Order = 4)]
    public bool CanRead
    {
        get { return _canread; }
        set { _canread = value; }
    }

    [DataMember(Order = 5)]
    public bool CanDelete
    {
        get { return _candelete; }
        set { _candelete = value; }
    }

    [DataMember(Order = 6)]
    public string Password
    {
        get { return _password; }
        set { _password = value; }
    }

    [XmlIgnore]
    public System.DateTime _expiration { get; set; }

    [DataMember(Order = 7)]
    public string Expiration
    {
        get
        {
            DateTime dt = _expiration;
            dt = dt.ToUniversalTime();
            return dt.ToString("u");
        }
        set
        {
            if (value == null)
            {
                _expiration = DateTime.Now;
            }
            else
            {
                try
                {
                    _expiration = System.DateTime.Parse(value);
                }
                catch (Exception ee)
                {
                    Trace.WriteLine(ee.Message);
                    _expiration = DateTime.Now;
                }
            }
        }
    }

    /// <summary>
    /// MineExpired is stored as given; it is not computed from _expiration.
    /// </summary>
    [DataMember(Order = 8)]
    public bool MineExpired
    {
        get { return _mineexpired; } 
        set { _mineexpired = value; }
    }

    public System.DateTime CreateTime { get; set;}
    public string Creator { get; set; }

    /// <summary>
    /// DisplayExpireTime is a free string set by callers, separate from Expiration. It shares Order
    /// 9 with PublicLink, which the serializer writes after it alphabetically.
    /// </summary>
    [DataMember(Order = 9)]
    public string DisplayExpireTime
    {
        get { return displayexpiretime; }
        set { displayexpiretime = value; }
    }

    [DataMember(Order = 9)]
    public string PublicLink
    {
        get { return _publiclink; }
        set { _publiclink = value; }
    }

    private bool _DownloadNotification = false;
    [DataMember(Order = 10)]
    public bool DownloadNotification
    {
        get { return _DownloadNotification; }
        set { _DownloadNotification = value; }
    }

    private bool _UploadNotification = false;
    [DataMember(Order = 10)]
    public bool UploadNotification
    {
        get { return _UploadNotification; }
        set { _UploadNotification = value; }
    }

    /// <summary>
    /// NotifyUpload and UploadNotification are independent flags; setting one does not change the
    /// other.
    /// </summary>
    private bool _NotifyUpload = false;
    [DataMember(Order = 10)]
    public bool NotifyUpload
    {
        get { return _NotifyUpload; }
        set { _NotifyUpload = value; }
    }

    private bool _IsFileReq = false;
    [DataMember(Order=10)]
    public bool IsFileReq
    {
        get { return _IsFileReq; }
        set { _IsFileReq = value; }
    }

    /// <summary>
    /// File request takes precedence over write access. CanRead and CanDelete are not consulted, so
    /// an entry with IsFileReq false and CanWrite false reads as "Read Only" even when CanRead is
    /// also false. For example, IsFileReq false with CanWrite true gives "Full", and IsFileReq true
    /// gives "File Request" whatever CanWrite is.
    /// </summary>
    public string Perm
    {
        get
        {
            if (IsFileReq)
            {
                return "File Request";
            }
            else if (CanWrite)
                return "Full";
            else
                return "Read Only";
        }
    }

    public string DownloadNotificationCheck { get; set; }
    public string UploadNotificationCheck { get; set; }
    public string PathLoc { get; set; }
    public string ShareLink { get; set; }
}

/// <summary>
/// Access rights of one user on a folder, how the rule applies to the folder and its subfolders,
/// and the path it was inherited from. None of its members have an Order, so DataContractSerializer
/// writes them alphabetically. The four Select properties turn InheritClass into the text
/// "selected" or "" for display.
/// </summary>
[DataContract( Namespace = "" )]
public class FolderACL
{
    private string _userid;
    private bool _canwrite;
    private bool _canread;
    private bool _candelete;
    private bool _canlist;

    [DataMember]
    public string UserId
    {
        get { return _userid; }
        set { _userid = value; }
    }

    [DataMember]
    public bool CanWrite
    {
        get { return _canwrite;}
        set { _canwrite = value;}
    }

    [DataMember]
    public bool CanRead
    {
        get { return _canread; }
        set { _canread = value; }
    }

    [DataMember]
    public bool CanDelete
    {
        get { return _candelete; }
        set { _candelete = value; }
    }

    private bool _cachedisabled = false;
    [DataMember]
    public bool CanList
    {
        get { return _cachedisabled; }
        set { _cachedisabled = value; }
    }

    private bool _canshare = true;
    [DataMember]
    public bool CacheDisabled
    {
        get { return _canlist; }
        set { _canlist = value; }
    }

    [DataMember]
    public bool CanShare
    {
        get { return _canshare; }
        set { _canshare = value;}
    }

    private bool _denyacl = false;
    [DataMember]
    public bool DenyAcl
    {
        get { return _denyacl; }
        set { _denyacl = value; }
    }

    /// <summary>
    /// A new entry starts as empty_subfolder, so EmptySubfolderSelect returns "selected" until
    /// InheritClass is changed.
    /// </summary>
    FolderAclInheriteClass _iclass = FolderAclInheriteClass.empty_subfolder;
    [DataMember]
    public FolderAclInheriteClass InheritClass
    {
        get { return _iclass; }
        set { _iclass = value; }
    }

    /// <summary>
    /// InheritedFrom starts empty rather than null.
    /// </summary>
    private String _fromPath = "";

    [DataMember]
    public String InheritedFrom
    {
        get { return _fromPath; }
        set { _fromPath = value; }
    }

    /// <summary>
    /// Each of the four Select properties tests one enum value, so at most one of them returns
    /// "selected" for a given InheritClass.
    /// </summary>
    public string ThisFolderSelect
    {
        get
        {
            if( InheritClass == FolderAclInheriteClass.this_folder )
                return "selected";
            else
                return "";
        }
    }

    public string SubfolderSelect
    {
        get
        {
            if( InheritClass == FolderAclInheriteClass.sub_folder )
                return "selected";
            else
                return "";
        }
    }

    public string EmptySubfolderSelect
    {
        get
        {
            if( InheritClass == FolderAclInheriteClass.empty_subfolder )
                return "selected";
            else
                return "";
        }
    }

    public string InheritedSelect
    {
        get
        {
            if( InheritClass == FolderAclInheriteClass.inherited )
                return "selected";
            else
                return "";
        }
    }

}

/// <summary>
/// One user's allow-or-deny entry on a share, with first name, last name and email alongside it.
/// Its key is a long, unlike the Guid key in PeerShareACL. The Abbrev strings and Owner have no
/// DataMember and stay outside the data contract.
/// </summary>
[DataContract(Namespace = "")]
public class ShareACL : JsonBasicObject
{
    private long _pkid;
    private System.Guid _shareuid;
    private System.Guid _useruid;
    private bool _allowdeny;
    private bool _canwrite;
    private bool _canread;
    private string _firstname;
    private string _lastname;
    private string _email;

    [DataMember(Order = 0)]
    public long PkId
    {
        get { return _pkid; }
        set { _pkid = value; }
    }

    [DataMember(Order = 1)]
    public System.Guid ShareUid
    {
        get { return _shareuid; }
        set { _shareuid = value; }
    }

    [DataMember(Order = 2)]
    public System.Guid UserUid
    {
        get { return _useruid; }
        set { _useruid = value; }
    }

    [DataMember(Order = 3)]
    public bool AllowDeny
    {
        get { return _allowdeny; }
        set { _allowdeny = value; }
    }


    [DataMember(Order = 4)]
    public bool CanWrite
    {
        get { return _canwrite; }
        set { _canwrite = value; }
    }

    [DataMember(Order = 5)]
    public bool CanRead
    {
        get { return _canread; }
        set { _canread = value; }
    }

    [DataMember(Order = 6)]
    public string FirstName
    {
        get { return _firstname; }
        set { _firstname = value; }
    }

    [DataMember(Order = 7)]
    public string LastName
    {
        get { return _lastname; }
        set { _lastname = value; }
    }

    [DataMember(Order = 8)]
    public string Email
    {
        get { return _email; }
        set { _email = value; }
    }

    /// <summary>
    /// SID defaults to "*", so an entry built without a SID carries that value into serialization.
    /// </summary>
    private string _sid = "*";

    [DataMember(Order = 9)]
    public string SID
    {
        get { return _sid; }
        set { _sid = value; }
    }

    /// <summary>
    /// Owner is true exactly when AllowDeny is false. It has no setter, so it always reflects the
    /// current AllowDeny: for example, AllowDeny false gives Owner true.
    /// </summary>
    public bool Owner
    {
        get { return (false == _allowdeny); }
    }

    /// <summary>
    /// These strings are set by callers for display; nothing in this class derives them from the
    /// name fields.
    /// </summary>
    public string AbbrevName { get; set; }
    public string AbbrevColor { get; set; }
    public string AbbrevClass { get; set; }
    public string AbbrevRight { get; set; }
}
}
