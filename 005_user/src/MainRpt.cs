/*
 * Defines the data-contract types for results and settings: most derive from Result and add login
 * endpoints, quotas, tunnel credentials, compliance flags, branding tasks or system-status nodes.
 * State sits in fields behind plain get/set properties, and only members marked [DataMember] are
 * serialized, so display-only properties never travel; members without an Order come first, then
 * DataMember Order values, then ordinal name order within an Order, fix the element sequence.
 * LoginResult and GuidResult also override FromJson to fill themselves from a parsed JSON
 * dictionary after the base Result reads its own keys; LoginResult first unwraps an optional
 * wrapper key, and both skip any key whose value has the wrong type. DeviceBackupProfile builds
 * itself from a newline- and semicolon-delimited settings string, and DBPerfCounter derives an
 * average from its totals.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Net;
using user;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace user
{
	#region GrandWebclientApp related rpc

    /// <summary>
    /// this is for GrandWebclientApp
    /// </summary>
    [DataContract(Namespace = "")]
    public class ComplainceStatus
    {
        /// <summary>
        /// The m_ fields are public but carry no [DataMember], so only the matching properties
        /// below are serialized. The initializers give defaults only to instances built in code:
        /// DataContractSerializer creates objects without running constructors or field
        /// initializers, so any member missing from an incoming message deserializes as false or
        /// null, not as these values.
        /// </summary>
        public bool m_AV = false;
        public bool m_SplitDB = false;
        public bool m_SSL = false;
        public bool m_DMZ = false;
        public bool m_Intru = false;
        public bool m_ChangeRet = false;
        /// <summary>
        /// From m_LocalMMC down to m_Location every flag starts true, while the flags declared
        /// before and after that run start false.
        /// </summary>
        public bool m_LocalMMC = true;
        public bool m_DareSet = true;
        public bool m_ViaWorkerNode = true;
        public bool m_Versioned = true;

        public bool m_Ransome = true;

        public bool m_LocalEnc = true;
        public bool m_EPProtect = true;

        public bool m_Pwd = true;
        public bool m_NewLogin = true;
        public bool m_Two = true;
        public bool m_ApproveDevice = true;

        public bool m_Role = true;
        public bool m_RetPol = true;
        public bool m_LoginProtection = true;

        public bool m_SharingPolicy = true;
        public bool m_FolderPerms = true;
        public bool m_HideFolder = true;
        public bool m_DataRoom = true;
        public bool m_Location = true;
        public bool m_AuditRet = false;

        public bool m_ConsentForm = false;
        public bool m_AlwaysConsentForm = false;
        /// <summary>
        /// The link strings start empty rather than null on code-built instances, but a
        /// deserialized instance whose message lacks them holds null.
        /// </summary>
        public string m_ConsentLink = "";

        public bool m_Privacy = false;
        public string m_PrivacyLink = "";

        public bool m_PersonalTag = false;
        public bool m_GDPRCenter = false;

        public bool m_UserSelfDel = false;

        /// <summary>
        /// The element names on the wire come from the property names, not the m_ fields. With no
        /// Order set, the members are written in ordinal name order, so AV precedes
        /// AlwaysConsentForm because uppercase letters sort before lowercase ones.
        /// </summary>
        [DataMember]
        public bool AV { get { return m_AV; } set { m_AV = value; } }

        [DataMember]
        public bool SplitDB { get { return m_SplitDB; } set { m_SplitDB = value; } }

        [DataMember]
        public bool SSL { get { return m_SSL; } set { m_SSL = value; } }

        [DataMember]
        public bool DMZ { get { return m_DMZ; } set { m_DMZ = value; } }

        [DataMember]
        public bool Intru { get { return m_Intru; } set { m_Intru = value; } }

        [DataMember]
        public bool ChangeRet { get { return m_ChangeRet; } set { m_ChangeRet = value; } }

        [DataMember]
        public bool LocalMMC { get { return m_LocalMMC; } set { m_LocalMMC = value; } }

        [DataMember]
        public bool DareSet { get { return m_DareSet; } set { m_DareSet = value; } }

        [DataMember]
        public bool ViaWorkerNode { get { return m_ViaWorkerNode; } set { m_ViaWorkerNode = value; } }

        [DataMember]
        public bool Versioned { get { return m_Versioned; } set { m_Versioned = value; } }

        [DataMember]
        public bool Ransome { get { return m_Ransome; } set { m_Ransome = value; } }

        [DataMember]
        public bool LocalEnc { get { return m_LocalEnc; } set { m_LocalEnc = value; } }

        [DataMember]
        public bool EPProtect { get { return m_EPProtect; } set { m_EPProtect = value; } }

        [DataMember]
        public bool Pwd { get { return m_Pwd; } set { m_Pwd = value; } }

        [DataMember]
        public bool NewLogin { get { return m_NewLogin; } set { m_NewLogin = value; } }

        [DataMember]
        public bool Two { get { return m_Two; } set { m_Two = value; } }

        [DataMember]
        public bool ApproveDevice { get { return m_ApproveDevice; } set { m_ApproveDevice = value; } }

        [DataMember]
        public bool Role { get { return m_Role; } set { m_Role = value; } }

        [DataMember]
        public bool RetPol { get { return m_RetPol; } set { m_RetPol = value; } }

        [DataMember]
        public bool LoginProtection { get { return m_LoginProtection; } set { m_LoginProtection = value; } }

        [DataMember]
        public bool SharingPolicy { get { return m_SharingPolicy; } set { m_SharingPolicy = value; } }

        [DataMember]
        public bool FolderPerms { get { return m_FolderPerms; } set { m_FolderPerms = value; } }

        [DataMember]
        public bool HideFolder { get { return m_HideFolder; } set { m_HideFolder = value; } }

        [DataMember]
        public bool DataRoom { get { return m_DataRoom; } set { m_DataRoom = value; } }

        [DataMember]
        public bool Location { get { return m_Location; } set { m_Location = value; } }

        [DataMember]
        public bool AuditRet { get { return m_AuditRet; } set { m_AuditRet = value; } }

        //consent form
        [DataMember]
        public bool ConsentForm { get { return m_ConsentForm; } set { m_ConsentForm = value; } }

        [DataMember]
        public bool AlwaysConsentForm { get { return m_AlwaysConsentForm; } set { m_AlwaysConsentForm = value; } }

        [DataMember]
        public string ConsentLink { get { return m_ConsentLink; } set { m_ConsentLink = value; } }

        //privacy form
        [DataMember]
        public bool Privacy { get { return m_Privacy; } set { m_Privacy = value; } }

        [DataMember]
        public string PrivacyLink { get { return m_PrivacyLink; } set { m_PrivacyLink = value; } }

        //personal tag name
        [DataMember]
        public bool PersonalTag { get { return m_PersonalTag; } set { m_PersonalTag = value; } }

        [DataMember]
        public bool GDPRCenter { get { return m_GDPRCenter; } set { m_GDPRCenter = value; } }

        [DataMember]
        public bool UserSelfDel { get { return m_UserSelfDel; } set { m_UserSelfDel = value; } }

    }

    [DataContract(Namespace = "")]
    public class TunelResult : Result
    {
        /// <summary>
        /// All four strings start null, and DataContractSerializer writes a null string as a nil
        /// element, so a result that never set them still carries the four members.
        /// </summary>
        private string mAccountTag = null;
        private string mTunnelID = null;
        private string mTunnelName = null;
        private string mTunnelSecret = null;

        [DataMember]
        public string AccountTag
        {
            get { return mAccountTag; }
            set { mAccountTag = value; }
        }

        [DataMember]
        public string TunnelID
        {
            get { return mTunnelID; }
            set { mTunnelID = value; }
        }

        [DataMember]
        public string TunnelName
        {
            get { return mTunnelName; }
            set { mTunnelName = value; }
        }

        [DataMember]
        public string TunnelSecret
        {
            get { return mTunnelSecret; }
            set { mTunnelSecret = value; }
        }
    }

    [DataContract(Namespace = "")]
    public class TunelDnsResult : TunelResult
    {
        /// <summary>
        /// Backs the ZoneName property, so the serialized name is ZoneName, not DomainZoneName. The
        /// four inherited tunnel members are written before ZoneName and DnsName because base-class
        /// members precede derived ones.
        /// </summary>
        private string mDomainZoneName = null;
        private string mDnsName = null;

        [DataMember]
        public string ZoneName
        {
            get { return mDomainZoneName; }
            set { mDomainZoneName = value; }
        }

        [DataMember]
        public string DnsName
        {
            get { return mDnsName; }
            set { mDnsName = value; }
        }
    }

    /// <summary>
    /// this is for GrandWebclientApp
    /// </summary>
    [DataContract(Namespace = "")]
    public class BackupSessionResult : Result
    {
        /// <summary>
        /// The field names differ from the property names. The wire uses BackupSvrAP, TargetRoot
        /// and Token, written in that ordinal order because the members have no Order.
        /// </summary>
        private string _svrap = null;
        private string _bktoken = null;
        private string _troot = null;

        [DataMember]
        public string BackupSvrAP
        {
            get { return _svrap; }
            set { _svrap = value; }
        }

        [DataMember]
        public string TargetRoot
        {
            get { return _troot; }
            set { _troot = value; }
        }

        [DataMember]
        public string Token
        {
            get { return _bktoken; }
            set { _bktoken = value; }
        }
    }

    [DataContract(Namespace = "")]
    public class ComplainceTestResult : Result
    {
        /// <summary>
        /// Status starts null, so a result sent without it carries a nil Status, and readers must
        /// check for null before reading any flag.
        /// </summary>
        private ComplainceStatus _status = null;

        [DataMember]
        public ComplainceStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }
    }

	/// <summary>
	/// this is for GrandWebclientApp
	/// </summary>
	[DataContract(Namespace="")]
    public class PartnerLoginResult : Result
	{
		/// <summary>
		/// Token is stored in cookieOrTicket. With Orders 3, 4 and 5 the members are written Token,
		/// NSEndPoint, Hours, after any members Result declares.
		/// </summary>
		private string cookieOrTicket = "";
		private string nsserver = "";
		/// <summary>
		/// Hours is 4 only on instances built in code; a deserialized message without Hours yields
		/// 0, because the initializer is skipped.
		/// </summary>
		private int _hours = 4;
		
		[DataMember(Order=3)]
		public string Token { get { return cookieOrTicket; } set { cookieOrTicket = value;} }

		[DataMember(Order=4)]
		public string NSEndPoint { get { return nsserver; } set { nsserver = value;} }

		[DataMember(Order=5)]
		public int Hours { get { return _hours; } set { _hours = value;} } 
	}

    [DataContract(Namespace = "")]
    public class BrandingTask
    {
        [DataMember]
        public string PartnerId { get; set; }

        [DataMember]
        public string TaskId { get; set; }

        [DataMember]
        public BrandingTaskType TaskType { get; set; }

        [DataMember]
        public string BuildId { get; set; }

        [DataMember]
        public BrandingTaskStatus TaskStatus { get; set; }

        [DataMember]
        public int Progress { get; set; }

        [DataMember]
        public string ScheduledTime { get; set; }

        /// <summary>
        /// BrandingParas may be null, which DataContractSerializer writes as a nil element.
        /// </summary>
        [DataMember]
        public List<NamedValue> BrandingParas { get; set; }

        /// <summary>
        /// These display strings lack [DataMember], so they are neither written nor read by the
        /// serializer and stay null after deserialization until code fills them.
        /// </summary>
        public string SyncStatusIcon { get; set; }
        public string SyncStatusColor { get; set; }
        public string SyncStatusString { get; set; }
        public string SyncProgressBarDisplay { get; set; }
        public string SyncProgressBarType { get; set; }
        public string SyncProgressPercent { get; set; }
        public string DownloadDisplay { get; set; }
        public string DownloadLink { get; set; }
    }

    [DataContract(Namespace = "")]
    public class BrandingTaskResult : Result
    {
        /// <summary>
        /// Tasks starts null, so an unfilled result sends a nil list rather than an empty one.
        /// </summary>
        [DataMember]
        public List<BrandingTask> Tasks { get; set; }
    }

	/// <summary>
	/// this is for GrandWebclientApp
	/// </summary>
	[Serializable]
	[DataContract(Namespace="")]
	[XmlRoot("WebLoginResult")]
	public class LoginResult : Result
	{
		#region Private Variables
		/// <summary>
		/// The private fields are exposed through [DataMember] properties. Their Order values set
		/// the element sequence, and properties that share an Order are written in ordinal name
		/// order.
		/// </summary>
		private string cookieOrTicket = "";
		private string nsserver = "";
        private string localserver = "";
        private string relayserver = "";
        private string portalserver = "";
        private string backupns = "";
        /// <summary>
        /// As in PartnerLoginResult, the default of 4 applies only to code-built instances, not to
        /// deserialized ones.
        /// </summary>
        private int _hours = 4;

        private string _SecondAuthToken = "";
        private bool _DisableEmailCode = false;

        /// <summary>
        /// Code-built results carry this default product name until the server response or FromJson
        /// replaces it.
        /// </summary>
        private string _BrandingProductName = "Tallanor Cloud";

        private bool _KeepCmdChannel = false;

        private bool _SupportSetLastModified = false;
        private string _WCVersion = "";

        //FORCEVERSIONED
        private bool _forceversioned = false;

        //ZONE LOGIN
        private bool _ZoneLogin = false;

        //SvrCurVer
        private Int64 _SvrCurVer = 0;

        //SvrCurVer1
        private Int64 _SvrCurVer1 = 0;

        //SupportFolderSetLastModified
        private bool _SupportFolderSetLastModified = false;

        /// <summary>
        /// FromJson replaces user only when the User key holds a dictionary and SingleUser.FromJson
        /// returns without throwing; otherwise user keeps its current value.
        /// </summary>
        private SingleUser user;
		#endregion

		#region Public Properties

		/// <summary>
		/// DisableEmailCode is written right after CurrentChangeId, which has no Order and so comes
		/// first within this class.
		/// </summary>
		[DataMember(Order=1)]
		public bool DisableEmailCode
		{
			get { return _DisableEmailCode; }
			set { _DisableEmailCode = value;}
		}

		/// <summary>
		/// Cookie is stored in cookieOrTicket, the same field name that backs Token in
		/// PartnerLoginResult.
		/// </summary>
		[DataMember(Order=3)]
		public string Cookie
		{
			get { return cookieOrTicket; }
			set { cookieOrTicket = value;}
		}

		[DataMember(Order=4)]
		public string NSEndPoint
		{
			get { return nsserver; }
			set { nsserver = value;}
		}	

        /// <summary>
        /// Three members share Order 4, so they are written ordinally by name: BackupNSEndPoint,
        /// NSEndPoint, SecondAuthToken.
        /// </summary>
        [DataMember(Order = 4)]
        public string BackupNSEndPoint
		{
            get { return backupns; }
            set { backupns = value; }
		}

		[DataMember(Order=4)]
		public string SecondAuthToken
		{
			get { return _SecondAuthToken; }
			set { _SecondAuthToken = value;}
		}

		[DataMember(Order=5)]
        public string LSEndPoint
		{
            get { return localserver; }
            set { localserver = value; }
		}

        [DataMember(Order = 6)]
        public string RelayServer
		{
            get { return relayserver; }
            set { relayserver = value; }
		}

		[DataMember(Order=7)]
		public int Hours
		{
			get { return _hours; }
			set { _hours = value;}
		}

		[DataMember(Order=8)]
		public SingleUser User
		{
			get { return user; }
			set { user = value;}
        }

        /// <summary>
        /// Five members share Order 9, so regardless of declaration order they are written
        /// ForceVersioned, PortalServer, SvrVersion, SvrVersion1, ZoneLogin.
        /// </summary>
        [DataMember(Order = 9)]
        public string PortalServer
        {
            get { return portalserver; }
            set { portalserver = value; }
        }

        /// <summary>
        /// BrandingProductName and KeepCmdChannel share Order 10 and are written in that order.
        /// </summary>
        [DataMember(Order = 10)]
        public string BrandingProductName
        {
            get { return _BrandingProductName; }
            set { _BrandingProductName = value; }
        }

        // KeepCmdChannel
        [DataMember(Order = 10)]
        public bool KeepCmdChannel
        {
            get { return _KeepCmdChannel; }
            set { _KeepCmdChannel = value; }
        }

        //SupportSetLastModified

        [DataMember(Order = 11)]
        public bool SupportSetLastModified
        {
            get { return _SupportSetLastModified; }
            set { _SupportSetLastModified = value; }
        }

        //WCVersion

        [DataMember(Order = 12)]
        public string WCVersion
        {
            get { return _WCVersion; }
            set { _WCVersion = value; }
        }

        //ForceVersioned

        [DataMember(Order = 9)]
        public bool ForceVersioned
        {
            get { return _forceversioned; }
            set { _forceversioned = value; }
        }

        //ZoneLogin

        [DataMember(Order = 9)]
        public bool ZoneLogin
        {
            get { return _ZoneLogin; }
            set { _ZoneLogin = value; }
        }

        [DataMember(Order = 9)]
        public Int64 SvrVersion
        {
            // SvrVersion is backed by _SvrCurVer and SvrVersion1 by _SvrCurVer1; the wire names
            // follow the properties.
            get { return _SvrCurVer; }
            set { _SvrCurVer = value; }
        }

        //SvrCurVer1

        [DataMember(Order = 9)]
        public Int64 SvrVersion1
        {
            get { return _SvrCurVer1; }
            set { _SvrCurVer1 = value; }
        }


        //SupportSetFolderLastModified

        [DataMember(Order = 11)]
        public bool SupportFolderSetLastModified
        {
            // This member shares Order 11 with SupportSetLastModified, and ordinal sorting writes
            // it first because F sorts before S after the common prefix Support.
            get { return _SupportFolderSetLastModified; }
            set { _SupportFolderSetLastModified = value; }
        }

        //CurrentChangeId
		[DataMember]
		public Int64 CurrentChangeId
		{
            get { return _CurrentChangeId; }
            set { _CurrentChangeId = value; }
        }		

        /// <summary>
        /// The backing field is declared after its property. Because CurrentChangeId has no Order,
        /// it is written before every ordered member of this class.
        /// </summary>
        Int64 _CurrentChangeId = 0;

		#endregion

        /// <summary>
        /// Fills the result from a parsed JSON object. If the content is wrapped under
        /// JsonLoginResult, the inner dictionary is used; then Result's FromJson reads the common
        /// keys; then each handled key is copied when present. Each cast sits in its own try, so a
        /// key with the wrong type is skipped, leaving the property at its prior value, and the
        /// remaining keys are still read.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            string Keyname = "JsonLoginResult";
            if (JsonObj.ContainsKey(Keyname))
            {
                // Rebinds the parameter, so both base.FromJson and the lookups below see the
                // unwrapped object; for example, an object whose JsonLoginResult entry holds
                // Cookie abc yields Cookie abc.
                JsonObj = JsonObj[Keyname] as Dictionary<string, object>;
            }
            
            // The base reads its keys after unwrapping, so common Result fields must sit inside
            // the wrapper when one is used.
            base.FromJson(JsonObj);

            Keyname = "Cookie";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    // A JSON null stored as a null object casts to a null string without throwing,
                    // so Cookie can become null here.
                    Cookie = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "NSEndPoint";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    NSEndPoint = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "LSEndPoint";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    LSEndPoint = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "RelayServer";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    RelayServer = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "Hours";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    // The unboxing cast succeeds only when the stored object is exactly an int. A
                    // boxed long, double or other number throws InvalidCastException, which is
                    // swallowed, leaving Hours unchanged, which is 4 on a fresh instance.
                    Hours = (int)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "User";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    // A fresh SingleUser is assigned only after its FromJson returns, so a failure
                    // part-way leaves User at its earlier value instead of a half-filled object.
                    SingleUser u = new SingleUser();
                    u.FromJson((Dictionary<string, object>)JsonObj[Keyname]);
                    User = u;
                }
                catch (Exception) { }
            }

            Keyname = "PortalServer";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    PortalServer = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "BrandingProductName";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    BrandingProductName = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "KeepCmdChannel";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    // Unboxing to bool also requires a boxed bool, so a string value such as
                    // "true" throws and is ignored.
                    KeepCmdChannel = (bool)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "SupportSetLastModified";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    SupportSetLastModified = (bool)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "WCVersion";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    WCVersion = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "ForceVersioned";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    // ForceVersioned is the last key read. Members such as BackupNSEndPoint,
                    // SecondAuthToken, ZoneLogin, the server versions and CurrentChangeId are not
                    // looked up here and keep their current values.
                    ForceVersioned = (bool)JsonObj[Keyname];
                }
                catch (Exception) { }
            }
        }
	}

    [DataContract(Namespace = "")]
    public class GuidResult : Result
    {
        /// <summary>
        /// Guid stays Guid.Empty when FromJson finds no usable Guid key.
        /// </summary>
        private Guid _guid = Guid.Empty;
        private double _ts = 0;

        [DataMember(Order = 3)]
        public Guid Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        [DataMember(Order = 4)]
        public double LapseSeconds
        {
            get { return _ts; }
            set { _ts = value; }
        }

        /// <summary>
        /// Unlike LoginResult.FromJson, this override unwraps nothing and uses the dictionary as
        /// given: it lets the base read its keys, then reads only Guid, so LapseSeconds keeps its
        /// current value.
        /// </summary>
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);

            string Keyname = "Guid";
            if (JsonObj.ContainsKey(Keyname))
            {
                try 
                {
                    // new Guid(string) accepts the standard forms, such as 32 hex digits with or
                    // without hyphens or braces. A malformed string throws FormatException and a
                    // null throws ArgumentNullException; both are swallowed, leaving Guid
                    // unchanged.
                    Guid = new Guid((string)JsonObj[Keyname]);
                }
                catch (Exception) { }
            }
        }
    }


    [DataContract(Namespace = "")]
    public class GetVerListConfig : Result
    {
        /// <summary>
        /// Orders 0 to 4 fix the wire sequence Path, HomeConfig, StorConfig, Token, DomainId, after
        /// any Result members. All five start empty on code-built instances.
        /// </summary>
        private string _Path = "";
        private string _HomeConfig = "";
        private string _StorConfig = "";
        private string _Token = "";
        private string _DomainId = "";

        [DataMember(Order = 0)]
        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        [DataMember(Order = 1)]
        public string HomeConfig
        {
            get { return _HomeConfig; }
            set { _HomeConfig = value; }
        }

        [DataMember(Order = 2)]
        public string StorConfig
        {
            get { return _StorConfig; }
            set { _StorConfig = value; }
        }

        [DataMember(Order = 3)]
        public string Token
        {
            get { return _Token; }
            set { _Token = value; }
        }

        [DataMember(Order = 4)]
        public string DomainId
        {
            get { return _DomainId; }
            set { _DomainId = value; }
        }
    }

    /// <summary>
    /// this is for GrandWebclientApp
    /// </summary>
    [DataContract(Namespace = "")]
    public class BackupTargetObjectQuota
    {
        /// <summary>
        /// The counters are 64-bit and start at 0. With no Order, the members are written ObjectId,
        /// Quota, TenantId, TotalDir, TotalFile, Used, following ordinal name order.
        /// </summary>
        private long _Quota = 0;
        private long _Used = 0;

        private long _TotalFile = 0;
        private long _TotalDir = 0;

        private string _ObjectId = "";
        private string _TenantId = "";

        [DataMember]
        public string TenantId
        {
            get { return _TenantId; }
            set { _TenantId = value; }
        }

        [DataMember]
        public string ObjectId
        {
            get { return _ObjectId; }
            set { _ObjectId = value; }
        }

        [DataMember]
        public long Quota
        {
            get { return _Quota; }
            set { _Quota = value; }
        }

        [DataMember]
        public long Used
        {
            get { return _Used; }
            set { _Used = value; }
        }

        [DataMember]
        public long TotalFile
        {
            get { return _TotalFile; }
            set { _TotalFile = value; }
        }

        [DataMember]
        public long TotalDir
        {
            get { return _TotalDir; }
            set { _TotalDir = value; }
        }
    }

    /// <summary>
    /// this is for GrandWebclientApp
    /// </summary>
    [DataContract(Namespace = "")]
    public class BackupTargetQuotaResult : Result
    {
        /// <summary>
        /// ObjectQuotas starts null rather than empty, and a nil list element deserializes as null,
        /// so readers must handle both null and empty.
        /// </summary>
        private List<BackupTargetObjectQuota> _objectQuotas = null;

        [DataMember]
        public List<BackupTargetObjectQuota> ObjectQuotas
        {
            get { return _objectQuotas; }
            set { _objectQuotas = value; }
        }
    }

	/// <summary>
	/// this is for GrandWebclientApp
	/// </summary>
	[DataContract(Namespace="")]
	[XmlRoot("QuotaResult")]
	public class QuotaResult : Result
	{
		#region Private Variables
		/// <summary>
		/// Every counter starts at 0 and DomainId at Guid.Empty; as elsewhere, these defaults hold
		/// only for code-built instances.
		/// </summary>
		private Int64 _Quota = 0;
		private Int64 _Used = 0;

		private Int64 _TotalFile = 0;
		private Int64 _TotalDir = 0;

        private Int64 _DomainQuota = 0;
        private Int64 _DomainUsed = 0;

        private Guid _DomainId = Guid.Empty;

        private Int64 _SelfUsed = 0;
        /// <summary>
        /// _isAdmin is exposed as IsRootAdmin, so IsRootAdmin is the name on the wire.
        /// </summary>
        private bool _isAdmin = false;

        private Int64 _domainver = 0;
        private Int64 _selfver = 0;

        private string _selffullname = "";
        private string _selfemail = "";

        private bool _isDeletd = false;
		#endregion

		#region Public Properties

		[DataMember(Order=3)]
		public Int64 Quota
		{
			get { return _Quota; }
			set { _Quota = value;}
		}

		/// <summary>
		/// Used shares Order 4 with SelfUsed, and ordinal sorting writes SelfUsed first.
		/// </summary>
		[DataMember(Order=4)]
		public Int64 Used
		{
			get { return _Used; }
			set { _Used = value;}
		}

        [DataMember(Order = 4)]
        public Int64 SelfUsed
        {
            get { return _SelfUsed; }
            set { _SelfUsed = value; }
        }

		[DataMember(Order=5)]
		public Int64 TotalFile
		{
			get { return _TotalFile; }
			set { _TotalFile = value;}
		}

		[DataMember(Order=6)]
		public Int64 TotalDir
		{
			get { return _TotalDir; }
			set { _TotalDir = value;}
		}

        //_DomainQuota

        [DataMember(Order = 7)]
        public Int64 DomainQuota
        {
            get { return _DomainQuota; }
            set { _DomainQuota = value; }
        }

        [DataMember(Order = 8)]
        public Int64 DomainUsed
        {
            get { return _DomainUsed; }
            set { _DomainUsed = value; }
        }

        [DataMember(Order = 9)]
        public bool IsRootAdmin
        {
            get { return _isAdmin; }
            set { _isAdmin = value; }
        }

        [DataMember(Order = 10)]
        public Guid DomainId
        {
            get { return _DomainId; }
            set { _DomainId = value; }
        }

        [DataMember(Order = 11)]
        public Int64 DomainChangeVer
        {
            get { return _domainver; }
            set { _domainver = value; }
        }

        [DataMember(Order = 12)]
        public Int64 SelfChangeVer
        {
            get { return _selfver; }
            set { _selfver = value; }
        }

        [DataMember(Order = 13)]
        public string Fullname
        {
            get { return _selffullname; }
            set { _selffullname = value; }
        }

        [DataMember(Order = 14)]
        public string Email
        {
            get { return _selfemail; }
            set { _selfemail = value; }
        }

        //_isDeletd

        [DataMember(Order = 15)]
        public bool IsDeletd
        {
            get { return _isDeletd; }
            set { _isDeletd = value; }
        }
		#endregion
    }

    [DataContract(Namespace = "")]
    public class SysInfoNode
    {
        /// <summary>
        /// Name starts as SysInfoName.none and Status, backed by _pass, as SysInfoStatus.unknown,
        /// but only on nodes built in code.
        /// </summary>
        private SysInfoName _name = SysInfoName.none;
        private SysInfoStatus _pass = SysInfoStatus.unknown;
        private string _InstanceName = "";
        private string _Reason = "";

        [DataMember]
        public SysInfoName Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        public SysInfoStatus Status
        {
            get { return _pass; }
            set { _pass = value; }
        }

        /// <summary>
        /// DisplayName, Description, StatusIcon and StatusColor lack [DataMember], so they are
        /// never serialized and arrive null after deserialization.
        /// </summary>
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string StatusIcon { get; set; }
        public string StatusColor { get; set; }

        [DataMember]
        public string InstanceName
        {
            get { return _InstanceName; }
            set { _InstanceName = value; }
        }

        [DataMember]
        public string Reason
        {
            get { return _Reason; }
            set { _Reason = value; }
        }
    }

    [DataContract(Namespace="")]
    public class SysInfoResult : Result
    {
        /// <summary>
        /// InfoNodes starts null, so an unfilled result sends a nil list.
        /// </summary>
        private List<SysInfoNode> mInfoNodes = null;
        private string _HostName = "";

        [DataMember]
        public List<SysInfoNode> InfoNodes
        {
            get { return mInfoNodes; }
            set { mInfoNodes = value; }
        }

        [DataMember]
        public string HostName
        {
            get { return _HostName; }
            set { _HostName = value; }
        }
    }

    [DataContract(Namespace = "")]
    public class DBPerfCounter
    {
        private string _command = "";

        private long m_Count = 0;
        private long m_Time = 0;

        [DataMember]
        public string Command
        {
            get { return _command; }
            set { _command = value; }
        }

        [DataMember]
        public long Count
        {
            get { return m_Count; } 
            set { m_Count = value; }
        }

        [DataMember]
        public long TotalTime
        {
            get { return m_Time; } 
            set { m_Time = value; }
        }

        /// <summary>
        /// AvgTime has no setter and no [DataMember], so it is derived on each read from Count and
        /// TotalTime and never transmitted.
        /// </summary>
        public long AvgTime
        {
            get
            {
                // Guards the division: a counter with Count 0 reports 0 instead of throwing
                // DivideByZeroException.
                if (Count == 0)
                    return 0;

                // Integer division truncates, so TotalTime 1000 over Count 3 gives 333.
                return TotalTime / Count;
            }
        }
    }

    [DataContract(Namespace = "")]
    public class DeviceBackupProfile
    {
        private string _name = "";
        private string _id = "";
        /// <summary>
        /// Document, picture and desktop default to true and video, fav and music to false; the
        /// constructor keeps any of these that the settings string does not supply.
        /// </summary>
        private bool _document = true;
        private bool _picture = true;
        private bool _desktop = true;
        private bool _Video = false;
        private bool _Fav = false;
        private bool _Music = false;

        private List<NamedValue> _folders = null;

        public DeviceBackupProfile(string Id, string Settings)
        {
            // When this type is deserialized, DataContractSerializer creates the object without
            // calling this constructor, so its members come only from the message, and missing
            // flags read false instead of the field defaults.
            ProfileId = Id;

            // Settings must not be null. A string with no newline yields one part, so only
            // DisplayName is set, the flags keep their defaults and Folders stays null.
            string [] parts = Settings.Split('\n');
            DisplayName = parts[0];

            if (parts.Length >= 2)
            {
                string[] itemParts = parts[1].Split(';');
                // Once a second line exists, the first three flags are required: fewer than three
                // items throws IndexOutOfRangeException, and Boolean.Parse throws FormatException
                // for anything but true or false, matched case-insensitively.
                BackupDocument = Boolean.Parse(itemParts[0]);
                BackupPicture = Boolean.Parse(itemParts[1]);
                BackupDesktop = Boolean.Parse(itemParts[2]);

                // The last three flags are optional and each is read only when enough items exist;
                // for example, four items set BackupVideo alone.
                if (itemParts.Length > 3)
                    BackupVideo = Boolean.Parse(itemParts[3]);

                if (itemParts.Length > 4)
                    BackupFav = Boolean.Parse(itemParts[4]);

                if (itemParts.Length > 5)
                    BackupMusic = Boolean.Parse(itemParts[5]);
            }

            if (parts.Length >= 3)
            {
                // Folders is created only when at least one folder line exists. Every such line
                // becomes a NamedValue with only Name set, including an empty line such as the one
                // a trailing newline leaves.
                Folders = new List<NamedValue>();

                for (int i = 2; i < parts.Length; i++ )
                {
                    NamedValue value = new NamedValue();
                    value.Name = parts[i];
                    Folders.Add(value);
                }
            }
        }

        /// <summary>
        /// DelteStyle lacks [DataMember], so it is not serialized.
        /// </summary>
        public string DelteStyle { get; set; }

        [DataMember]
        public string DisplayName
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        public string ProfileId
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember]
        public bool BackupDocument
        {
            get { return _document; }
            set { _document = value; }
        }

        [DataMember]
        public bool BackupPicture
        {
            get { return _picture; }
            set { _picture = value; }
        }

        [DataMember]
        public bool BackupDesktop
        {
            get { return _desktop; }
            set { _desktop = value; }
        }

        [DataMember]
        public bool BackupVideo
        {
            get { return _Video; }
            set { _Video = value; }
        }

        [DataMember]
        public bool BackupFav
        {
            get { return _Fav; }
            set { _Fav = value; }
        }

        [DataMember]
        public bool BackupMusic
        {
            get { return _Music; }
            set { _Music = value; }
        }

        [DataMember]
        public List<NamedValue> Folders
        {
            get { return _folders; }
            set { _folders = value; }
        }
    }

	#endregion
}
