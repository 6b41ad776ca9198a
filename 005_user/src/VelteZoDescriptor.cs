/*
 * Describes one storage location or share as an XML object with root element StorageDescriptor:
 * identity, endpoint, credentials, bucket and folder, deletion state, and versioning and share
 * options, many of them kept as strings. Boolean views read those string flags, and
 * SupportInplaceVer decides from the endpoint path, vendor data and access point. Two constructors
 * build a descriptor from a received system share or peer share, and CopyFields overwrites this
 * instance from another one property by property. GladDriveLetter and DriveLetterListResult are
 * small data contracts for drive-letter mappings.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using System.Runtime.Serialization;

using System.Xml.Serialization;

namespace user
{
    [XmlRoot("StorageDescriptor")]
    public class VelteZoDescriptor : XMLBaseObject
    {
        #region self defined, no serialization
        /// <summary>
        /// Ignored by XmlSerializer and not copied by CopyFields, so it lives only on this
        /// instance.
        /// </summary>
        [XmlIgnore]
        public long FileSize { get; set; }
        #endregion

        #region serialized fields
        /// <summary>
        /// Backed by _serviceName, which starts with a fixed non-empty default.
        /// </summary>
        [DataMember(Order = 0)] 
        public String Name
        {
            get
            {
                return this._serviceName;
            }
            set
            {
                this._serviceName = value;
            }
        }

        /// <summary>
        /// Stored as a System.Guid and exposed as its hyphenated string; the setter parses with new
        /// Guid(value), which throws ArgumentNullException on null and FormatException on a
        /// malformed string, so bad data surfaces as an error to whatever is reading it.
        /// </summary>
        [DataMember(Order = 1)]
        public String Guid
        {
            get
            {
                return this._serviceGuid.ToString();
            }
            set
            {
                this._serviceGuid = new Guid(value);
            }
        }

        /// <summary>
        /// Get-only and computed on each read, so XmlSerializer skips it; it matches the
        /// lower-cased Endpoint against fixed path fragments, a null Endpoint throws
        /// NullReferenceException, and the empty default returns false.
        /// </summary>
        public Boolean  SupportInplaceVer
        {
            get
            {
                if (Endpoint.ToLower().Contains("/gladstor/g.svc/"))
                    return true;
                if (Endpoint.ToLower().Contains("/gladfilesvr/f.svc/"))
                    return true;
                if (Endpoint.ToLower().Contains("/gladazure/g.svc/"))
                    return true;
                if (Endpoint.ToLower().Contains("/wasabi/w.svc/"))
                    return true;
                // Here vendor data decides: empty or anything other than exactly "1.3.4" gives
                // true, and "1.3.4" gives true only if AccessPoint contains the host string
                // checked below, so VendorData "1.3.4" with a null AccessPoint falls through to
                // false.
                if (Endpoint.ToLower().Contains("/glads3clone/g.svc/"))
                {
                    if (String.IsNullOrEmpty(this.VendorData))
                        return true;
                    if (String.Compare(this.VendorData, "1.3.4") != 0)
                        return true;
                    if (!String.IsNullOrEmpty(this.AccessPoint) && this.AccessPoint.ToLower().Contains("wasabisys.com"))
                        return true;
                }
                else if (Endpoint.ToLower().Contains("/googlestor/g.svc/"))
                    return true;
                return false;
            }
        }

        [DataMember(Order = 2)]
        public String Endpoint
        {
            get
            {
                return this._serviceEndpoint;
            }
            set
            {
                this._serviceEndpoint = value;
            }
        }

        /// <summary>
        /// Not marked DataMember, but XmlSerializer ignores DataMember and still writes it as a
        /// public read/write property; no member uses Order 3.
        /// </summary>
        public int ServiceType
        {
            get
            {
                return this._serviceType;
            }
            set
            {
                this._serviceType = value;
            }
        }

        [DataMember(Order = 4)]
        public int Quota
        {
            get
            {
                return this._quota;
            }
            set
            {
                this._quota = value;
            }
        }

        /// <summary>
        /// The getter converts to UTC and formats with "u" (yyyy-MM-dd HH:mm:ssZ), dropping
        /// fractions of a second; the setter parses with the current culture.
        /// </summary>
        [DataMember(Order = 5)]
        public String Expire
        {
            get
            {
                return this._expires.ToUniversalTime().ToString("u");
            }
            set
            {
                // Null and unparsable input both fall back to the current local time rather than
                // the DateTime.MaxValue default, and the parse error is only traced.
                if (value == null)
                    this._expires = DateTime.Now;
                else
                {
                    try
                    {
                        _expires = DateTime.Parse(value);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.Message);
                        _expires = DateTime.Now;
                    }
                }
            }
        }

        [DataMember(Order = 6)]
        public String NameAlias
        {
            get
            {
                return this._alias;
            }
            set
            {
                this._alias = value;
            }
        }

        /// <summary>
        /// Shares Order 6 with NameAlias, IsPurged, DeletedTime and PurgeTime.
        /// </summary>
        [DataMember(Order = 6)]
        public Boolean IsDeleted
        {
            get
            {
                return _isdeleted;
            }
            set
            {
                _isdeleted = value;
            }
        }

        [DataMember(Order = 6)]
        public Boolean IsPurged
        {
            get
            {
                return _ispurged;
            }
            set
            {
                _ispurged = value;
            }
        }

        [DataMember(Order = 6)]
        public String DeletedTime
        {
            get
            {
                return _deletedtime;
            }
            set
            {
                _deletedtime = value;
            }
        }

        [DataMember(Order = 6)]
        public String PurgeTime
        {
            get
            {
                return _purgetime;
            }
            set
            {
                _purgetime = value;
            }
        }

        [DataMember(Order = 7)]
        public String UserName
        {
            get
            {
                return this._username;
            }
            set
            {
                this._username = value;
            }
        }

        
        /// <summary>
        /// Shares _accessid with Publisher_UserGuid, so the constructors' publisher id lands here.
        /// </summary>
        [DataMember(Order = 8)] 
        public String AccessKeyId
        {
            get
            {
                return this._accessid;
            }
            set
            {
                this._accessid = value;
            }
        }

        /// <summary>
        /// Shares _secretkey with Publisher_NvGuid and Publisher_ShareGuid.
        /// </summary>
        [DataMember(Order = 9)] 
        public String SecretKey
        {
            get
            {
                return this._secretkey;
            }
            set
            {
                this._secretkey = value;
            }
        }

        [DataMember(Order = 10)]
        public String Bucket
        {
            get
            {
                return this._bucket;
            }
            set
            {
                this._bucket = value;
            }
        }

        [DataMember(Order = 11)]
        public String Folder
        {
            get
            {
                return this._folder;
            }
            set
            {
                this._folder = value;
            }
        }

        /// <summary>
        /// Read by SupportInplaceVer for the one endpoint whose answer depends on it.
        /// </summary>
        private String _vendorData = null;
        [DataMember(Order = 12)]
        public String VendorData
        {
            get
            {
                return this._vendorData;
            }
            set
            {
                this._vendorData = value;
            }
        }

        /// <summary>
        /// Defaults to read plus download; the ShareForSys constructor keeps this default while the
        /// PeerShareReceived constructor rebuilds it from none.
        /// </summary>
        private SharePermissionFlags mSharePermission = SharePermissionFlags.read | SharePermissionFlags.download;

        [DataMember]
        public SharePermissionFlags SharePermission
        {
            get
            {
                return this.mSharePermission;
            }
            set
            {
                this.mSharePermission = value;
            }
        }

        private String _Loc = null;
        [DataMember(Order = 12)]
        public String Loc
        {
            get
            {
                return _Loc;
            }
            set
            {
                _Loc = value;
            }
        }

        private String _LocalMode = null;
        [DataMember(Order = 12)]
        public String LocalMode
        {
            get
            {
                return _LocalMode;
            }
            set
            {
                _LocalMode = value;
            }
        }

        /// <summary>
        /// Read by SupportInplaceVer only for its host check, which is null-guarded.
        /// </summary>
        private String _accesspoint = null;
        [DataMember(Order = 13)] 
        public String AccessPoint
        {
            get
            {
                return this._accesspoint;
            }
            set
            {
                this._accesspoint = value;
            }
        }

        private String _region = null;
        [DataMember(Order = 14)] 
        public String StorageRegion
        {
            get
            {
                return this._region;
            }
            set
            {
                this._region = value;
            }
        }

        private String _storageName = null;
        [DataMember(Order = 15)]
        public String StorageName
        {
            get
            {
                return this._storageName;
            }
            set
            {
                this._storageName = value;
            }
        }


        private String _StorageType = null;
        [DataMember(Order = 15)]
        public String StorageType
        {
            get
            {
                return _StorageType;
            }
            set
            {
                _StorageType = value;
            }
        }

        private String _HostId = null;
        [DataMember(Order = 15)]
        public String HostId
        {
            get
            {
                return _HostId;
            }
            set
            {
                _HostId = value;
            }
        }


        private String _ImpersonationMode = null;
        [DataMember(Order = 15)]
        public String ImpersonationMode
        {
            get
            {
                return _ImpersonationMode;
            }
            set
            {
                _ImpersonationMode = value;
            }
        }

        /// <summary>
        /// String flag defaulting to "false"; IsVersioned interprets it with an exact match.
        /// </summary>
        private String _Versioned = "false";
        [DataMember(Order=16)]
        public String Versioned
        {
            get
            {
                return _Versioned;
            }
            set
            {
                _Versioned = value;
            }
        }

        private String _InplaceVersioned = "false";
        [DataMember(Order=16)]
        public String InplaceVersioned
        {
            get
            {
                return _InplaceVersioned;
            }
            set
            {
                _InplaceVersioned = value;
            }
        }

        /// <summary>
        /// Backs the CloudShare property; IsCloudShare reads this field directly.
        /// </summary>
        private String _CloudFileServerShare = "false";
        [DataMember]
        public String CloudShare
        {
            get
            {
                return _CloudFileServerShare;
            }
            set
            {
                _CloudFileServerShare = value;
            }
        }

        private String _SysShare = "false";
        [DataMember]
        public String SysShare
        {
            get
            {
                return _SysShare;
            }
            set
            {
                _SysShare = value;
            }
        }

        /// <summary>
        /// A string flag like Versioned, defaulting to "false", with no boolean view in this class.
        /// </summary>
        private String _DeviceBackupRoot = "false";
        [DataMember]
        public String DeviceBackupRoot
        {
            get
            {
                return _DeviceBackupRoot;
            }
            set
            {
                _DeviceBackupRoot = value;
            }
        }

        private String _DeviceBackupSetName = "";
        [DataMember]
        public String DeviceBackupSetName
        {
            get
            {
                return _DeviceBackupSetName;
            }
            set
            {
                _DeviceBackupSetName = value;
            }
        }

        private String _DriveLetter = "";
        [DataMember]
        public String DriveLetter
        {
            get
            {
                return _DriveLetter;
            }
            set
            {
                _DriveLetter = value;
            }
        }
        #endregion

        #region not required properties
        /// <summary>
        /// Case-insensitive match on "true": "TRUE" and "True" give true, while null, empty and any
        /// other text give false; IsCloudShare and IsInplaceVersioned follow the same rule.
        /// </summary>
        public Boolean IsSysShare
        {
            get
            {
                if (String.IsNullOrEmpty(_SysShare))
                    return false;
                else if (String.Compare(_SysShare, "true", true) == 0)
                    return true;
                else 
                    return false;
            }
        }

        public Boolean IsCloudShare()
        {
            if (String.IsNullOrEmpty(_CloudFileServerShare))
                return false;
            else if (String.Compare(_CloudFileServerShare, "true", true) == 0)
                return true;
            else
                return false;

        }

        public Boolean IsInplaceVersioned()
        {
            if (String.IsNullOrEmpty(_InplaceVersioned))
                return false;
            else if (String.Compare(_InplaceVersioned, "true", true) == 0)
                return true;
            else
                return false;
        }
        
        //Without Inplace Version
        public Boolean IsVersioned()
        {
            // Unlike the other checks this is an exact, case-sensitive match, so "True" gives
            // false here while IsInplaceVersioned would accept it.
            if (String.IsNullOrEmpty(_Versioned))
                return false;
            if (_Versioned == "true")
                return true;
            return false;
        }


        /// <summary>
        /// Aliases over existing fields, hidden from XmlSerializer; Publisher_UserGuid reads and
        /// writes the same field as AccessKeyId.
        /// </summary>
        [XmlIgnore]
        public string Publisher_UserGuid
        {
            get
            {
                return this._accessid;
            }
            set
            {
                this._accessid = value;
            }
        }
        [XmlIgnore]
        public string Publisher_NvGuid 
        {
            get
            {
                return this._secretkey;
            }
            set
            {
                this._secretkey = value;
            }
        }
        /// <summary>
        /// Publisher_NvGuid and Publisher_ShareGuid both read and write _secretkey, the field
        /// behind SecretKey, so setting any one of the three overwrites the other two.
        /// </summary>
        [XmlIgnore]
        public string Publisher_ShareGuid 
        {
            get
            {
                return this._secretkey;
            }
            set
            {
                this._secretkey = value;
            }
        }

        /// <summary>
        /// Public field, hidden from XmlSerializer and not copied by CopyFields; each instance gets
        /// its own ACE, which the constructors fill from the share's read and write flags.
        /// </summary>
        [XmlIgnore]
        public ACE AccessControl = new ACE();
        #endregion

        #region serialized and not required members

        
        /// <summary>
        /// _expires starts at DateTime.MaxValue and keeps it until Expire is set; the setter's
        /// fallback is the current time, not this maximum.
        /// </summary>
        private Guid _serviceGuid = System.Guid.Empty;
        private String _serviceEndpoint = "";
        private int _serviceType = 0;
        private int _quota = 0;
        private DateTime _expires = DateTime.MaxValue;
        private String _alias = "";
        private Boolean _isdeleted = false;
        private Boolean _ispurged = false;
        private String _deletedtime = "";
        private String _purgetime = "";
        #endregion

        #region not serialized members
        /// <summary>
        /// Backing fields for Name, UserName, AccessKeyId, SecretKey, Bucket and Folder; Name
        /// starts non-empty, Bucket empty, and the rest null.
        /// </summary>
        private String _serviceName = "Tallanor Storage";
        private String _username = null;
        private String _accessid = null;
        private String _secretkey = null;
        private String _bucket = "";
        private String _folder = null;
        #endregion

        /// <summary>
        /// No DataMember attribute; CopyFields copies it inside a try block.
        /// </summary>
        public Boolean IsDir
        {
            get
            {
                return this._IsDir;
            }
            set
            {
                this._IsDir = value;
            }
        }

        /// <summary>
        /// Shares Order 16 with Versioned, InplaceVersioned and DataAtRestEncryption; only the
        /// PeerShareReceived constructor sets it from a share.
        /// </summary>
        [DataMember(Order = 16)]
        public Boolean OneLevel
        {
            get
            {
                return this._OneLevel;
            }
            set
            {
                this._OneLevel = value;
            }
        }
        private Boolean _IsDir = false;

        private Boolean _OneLevel = false;

        private Boolean _DARE = false;
        [DataMember(Order = 16)]
        public Boolean DataAtRestEncryption
        {
            get
            {
                return _DARE;
            }
            set
            {
                _DARE = value;
            }
        }

        #region New fields 
        private String _FileSvr = "";

        [DataMember]
        public String FileSvr
        {
            get
            {
                return _FileSvr;
            }
            set
            {
                _FileSvr = value;
            }
        }

        private String _DarePwd = "";

        [DataMember]
        public String DarePwd
        {
            get
            {
                return _DarePwd;
            }
            set
            {
                _DarePwd = value;
            }
        }

        #endregion
        /// <summary>
        /// Leaves every field at its declared default; XmlSerializer needs a public parameterless
        /// constructor to create instances.
        /// </summary>
        public VelteZoDescriptor()
        { }

        /// <summary>
        /// Builds a system-share descriptor: ServiceType 7, publisher id into the AccessKeyId field
        /// through Publisher_UserGuid, share name and directory, and ACE read/write flags;
        /// SharePermission keeps its read-plus-download default whatever CanWrite says, and a null
        /// share throws NullReferenceException.
        /// </summary>
        public VelteZoDescriptor(ShareForSys share)
        {
            this.ServiceType = 7;
            this.Publisher_UserGuid = share.PublisherId.ToString();
            this.Name = share.ShareName;

            this.Folder = share.Dir;

            this.AccessControl.CanRead = share.CanRead;
            this.AccessControl.CanWrite = share.CanWrite;
        }

        /// <summary>
        /// Same base fields as the ShareForSys constructor, taken from the peer share's owner, name
        /// and path, plus OneLevel and a SharePermission derived from the share's flags.
        /// </summary>
        public VelteZoDescriptor(PeerShareReceived share)
        {
            this.ServiceType = 7;

            this.Publisher_UserGuid = share.OwnerUid.ToString();
            this.Name = share.ShareName;
            this.Folder = share.PathLocation;
            this.AccessControl.CanRead = share.CanRead;
            this.AccessControl.CanWrite = share.CanWrite;
            this.OneLevel = share.OneLevel;
            // Starting from none means only the share's flags end up set: CanRead true, CanWrite
            // false and WebOnly false give read | download, while WebOnly true drops download and
            // leaves read alone.
            this.SharePermission = SharePermissionFlags.none;
            if (share.CanRead)
                this.SharePermission |= SharePermissionFlags.read;
            if (share.CanWrite)
                this.SharePermission |= SharePermissionFlags.write;
            if (!share.WebOnly)
                this.SharePermission |= SharePermissionFlags.download;
        }

        /// <summary>
        /// Copies every public settable property from another VelteZoDescriptor except FileSize and
        /// AccessControl; a null argument or an object of another type leaves this instance
        /// unchanged.
        /// </summary>
        public override void CopyFields(object o1)
        {
            VelteZoDescriptor o2 = o1 as VelteZoDescriptor;
            if (o2 == null)
                return;

            this.Name = o2.Name;
            // Goes through the string form, so the Guid is formatted and then reparsed by the
            // setter.
            this.Guid = o2.Guid;
            this.Endpoint = o2.Endpoint;
            this.ServiceType = o2.ServiceType;
            this.Quota = o2.Quota;
            // Expire is reformatted in UTC with whole seconds and parsed back, so a source time of
            // 12:00:00.750 is copied as 12:00:00, and the copy's DateTime kind may differ from the
            // source.
            this.Expire = o2.Expire;
            this.SharePermission = o2.SharePermission;

            this.NameAlias = o2.NameAlias;
            this.IsDeleted = o2.IsDeleted;
            this.DeletedTime = o2.DeletedTime;
            this.IsPurged = o2.IsPurged;
            this.PurgeTime = o2.PurgeTime;

            this.UserName = o2.UserName;

            this.AccessKeyId = o2.AccessKeyId;
            this.SecretKey = o2.SecretKey;
            this.Bucket = o2.Bucket;
            this.Folder = o2.Folder;

            this.AccessPoint = o2.AccessPoint;
            this.StorageRegion = o2.StorageRegion;

            this.VendorData = o2.VendorData;

            this.StorageName = o2.StorageName;
            this.StorageType = o2.StorageType;
            this.HostId = o2.HostId;
            this.ImpersonationMode = o2.ImpersonationMode;

            this.DataAtRestEncryption = o2.DataAtRestEncryption;
            this.LocalMode = o2.LocalMode;
            this.Versioned = o2.Versioned;

            this.InplaceVersioned = o2.InplaceVersioned;
            this.SysShare = o2.SysShare;
            this.CloudShare = o2.CloudShare;
            this.OneLevel = o2.OneLevel;

            this.FileSvr = o2.FileSvr;
            this.DarePwd = o2.DarePwd;
            this.DeviceBackupRoot = o2.DeviceBackupRoot;
            this.DeviceBackupSetName = o2.DeviceBackupSetName;
            this.DriveLetter = o2.DriveLetter;

            try
            {
                this.IsDir = o2.IsDir;
            }
            catch (Exception)
            {
                //ignore unsupported member exception
            }

            try
            {
                this.Loc = o2.Loc;
            }
            catch (Exception)
            {
                //ignore unsupported member exception
            }
        }
    }

    /// <summary>
    /// Data contract for one drive-letter mapping: the letter, a folder name and a UNC path, all
    /// plain strings without validation.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GladDriveLetter
    {
        private String mDriveLetter;
        private String mFolderName;
        private String mUNC;

        [DataMember]
        public String DriveLetter
        {
            get
            {
                return mDriveLetter;
            }
            set
            {
                mDriveLetter = value;
            }
        }

        [DataMember]
        public String FolderName
        {
            get
            {
                return mFolderName;
            }
            set
            {
                mFolderName = value;
            }
        }

        [DataMember]
        public String UNC
        {
            get
            {
                return mUNC;
            }
            set
            {
                mUNC = value;
            }
        }

        /// <summary>
        /// Not a DataMember, so it never crosses the data contract and reads false on a
        /// deserialized object.
        /// </summary>
        private bool mReplaced = false;
        public bool Replaced
        {
            get
            {
                return mReplaced;
            }
            set
            {
                mReplaced = value;
            }
        }
        public GladDriveLetter()
        { }
    }

    /// <summary>
    /// Extends Result with a list of drive-letter mappings.
    /// </summary>
    [DataContract(Namespace = "")]
    public class DriveLetterListResult : Result
    {
        /// <summary>
        /// New objects start with an empty list; the setter stores whatever list it is given, null
        /// included.
        /// </summary>
        private List<GladDriveLetter> mDriveLetterList = new List<GladDriveLetter>();
        [DataMember]
        public List<GladDriveLetter> DriveLetterList
        {
            get
            {
                return mDriveLetterList;
            }
            set
            {
                mDriveLetterList = value;
            }
        }

        public DriveLetterListResult()
        { }
    }
}
