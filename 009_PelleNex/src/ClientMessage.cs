/*
 * Defines status records exchanged as JSON and as data contracts: client control status, client
 * system status, a sync status with counters, and a task info record. Each public property is
 * backed by a private field and marked [DataMember]. Because the classes carry [DataContract],
 * Json.NET and DataContractSerializer write only those properties, not the fields or GetString.
 * GetString on the first three classes serializes the instance to indented JSON. Most string
 * fields start as empty strings, so they serialize as "" rather than null.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PelleNex
{
    /// <summary>
    /// An empty namespace keeps DataContractSerializer from adding a namespace to the XML element
    /// names.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ClientCtrlStatus
    {
        /// <summary>
        /// Fields initialized to "" are written as empty strings when unset; the mount and icon
        /// location fields further down have no initializer and serialize as null.
        /// </summary>
        string mAccessPoint = "";
        string mSessionToken = "";
        string mInstanceId = "";
        string mUserName = "";
        string mCookieDomain = "";
        string mProductName = "";
        string mUserId = "";
        string mProductIcon = "";
        string mSSOLabel = "";
        string mSSOLink = "";
        string mWebLoginSessionId = "";
        /// <summary>
        /// The only field here with a non-empty default, so a status that never sets MainColorCode
        /// still carries this value.
        /// </summary>
        string mMainColorCode = "0078d7";
        /// <summary>
        /// Gets or sets the client shell state.
        /// </summary>
        /// <value>The client shell state.</value>
        [DataMember]
        [JsonProperty("ClientShellState")]
        public ClientState ClientShellState
        {
            get { return mClientShellState; }
            set { mClientShellState = value; }
        }
        /// <summary>
        /// No initializer, so it holds the default value of its type until assigned.
        /// </summary>
        private ClientState mClientShellState;

        /// <summary>
        /// Gets or sets the mount process.
        /// </summary>
        /// <value>The mount process.</value>
        [DataMember]
        [JsonProperty("MountProcess")]
        public string MountProcess
        {
            get { return mMountProcess; }
            set { mMountProcess = value; }
        }
        /// <summary>
        /// Like the other location and mount fields, this starts as null and is written as null in
        /// JSON unless set.
        /// </summary>
        private string mMountProcess;

        /// <summary>
        /// Gets or sets the mount share.
        /// </summary>
        /// <value>The mount share.</value>
        [DataMember]
        [JsonProperty("MountShare")]
        public string MountShare
        {
            get { return mMountShare; }
            set { mMountShare = value; }
        }
        private string mMountShare;

        /// <summary>
        /// Gets or sets the mount loc.
        /// </summary>
        /// <value>The mount loc.</value>
        [DataMember]
        [JsonProperty("MountLoc")]
        public string MountLoc
        {
            get { return mMountLoc; }
            set { mMountLoc = value; }
        }
        private string mMountLoc;

        /// <summary>
        /// Gets or sets the mount share loc.
        /// </summary>
        /// <value>The mount share loc.</value>
        [DataMember]
        [JsonProperty("MountShareLoc")]
        public string MountShareLoc
        {
            get { return mMountShareLoc; }
            set { mMountShareLoc = value; }
        }
        private string mMountShareLoc;

        /// <summary>
        /// Gets or sets the systray icon loc.
        /// </summary>
        /// <value>The systray icon loc.</value>
        [DataMember]
        [JsonProperty("SystrayIconLoc")]
        public string SystrayIconLoc
        {
            get { return mSystrayIconLoc; }
            set { mSystrayIconLoc = value; }
        }
        private string mSystrayIconLoc;

        /// <summary>
        /// Gets or sets the application icon loc.
        /// </summary>
        /// <value>The application icon loc.</value>
        [DataMember]
        [JsonProperty("ApplicationIconLoc")]
        public string ApplicationIconLoc
        {
            get { return mApplicationIconLoc; }
            set { mApplicationIconLoc = value; }
        }
        private string mApplicationIconLoc;

        /// <summary>
        /// These JsonProperty names match the property names, so the JSON keys stay fixed even if a
        /// property is later renamed.
        /// </summary>
        [DataMember]
        [JsonProperty("AccessPoint")]
        public string AccessPoint
        {
            get { return mAccessPoint; }
            set { mAccessPoint = value; }
        }

        [DataMember]
        [JsonProperty("SessionToken")]
        public string SessionToken
        {
            // Getters and setters pass values through unchanged: no trimming, validation or null
            // replacement, so a null assigned here serializes as null.
            get { return mSessionToken; }
            set { mSessionToken = value; }
        }

        [DataMember]
        [JsonProperty("InstanceId")]
        public string InstanceId
        {
            get { return mInstanceId; }
            set { mInstanceId = value; }
        }

        [DataMember]
        [JsonProperty("UserName")]
        public string UserName
        {
            get { return mUserName; }
            set { mUserName = value; }
        }

        [DataMember]
        [JsonProperty("CookieDomain")]
        public string CookieDomain
        {
            get { return mCookieDomain; }
            set { mCookieDomain = value; }
        }

        [DataMember]
        [JsonProperty("ProductName")]
        public string ProductName
        {
            get { return mProductName; }
            set { mProductName = value; }
        }

        [DataMember]
        [JsonProperty("UserId")]
        public string UserId
        {
            get { return mUserId; }
            set { mUserId = value; }
        }

        [DataMember]
        [JsonProperty("ProductIcon")]
        public string ProductIcon
        {
            get { return mProductIcon; }
            set { mProductIcon = value; }
        }

        [DataMember]
        [JsonProperty("SSOLabel")]
        public string SSOLabel
        {
            get { return mSSOLabel; }
            set { mSSOLabel = value; }
        }

        [DataMember]
        [JsonProperty("SSOLink")]
        public string SSOLink
        {
            get { return mSSOLink; }
            set { mSSOLink = value; }
        }

        [DataMember]
        [JsonProperty("WebLoginSessionId")]
        public string WebLoginSessionId
        {
            get { return mWebLoginSessionId; }
            set { mWebLoginSessionId = value; }
        }

        /// <summary>
        /// No JsonProperty, so Json.NET writes this [DataMember] property under its own name, the
        /// same key the others would get.
        /// </summary>
        [DataMember]
        public string MainColorCode
        {
            get { return mMainColorCode; }
            set { mMainColorCode = value; }
        }

        /// <summary>
        /// DefaultValueHandling.Include writes members even when they equal their type default, so
        /// empty strings, false and zero all appear. Nulls appear too under Json.NET's default null
        /// handling. Indented formatting puts each member on its own line.
        /// </summary>
        public string GetString()
        {
            JsonSerializerSettings json_setting = new JsonSerializerSettings();
            json_setting.DefaultValueHandling = DefaultValueHandling.Include;
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, json_setting);
        }
    }


    /// <summary>
    /// No property here has a JsonProperty attribute, so JSON keys come from [DataMember], which
    /// defaults to the property name.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ClientSystemStatus
    {
        [DataMember]
        public string AccessPoint
        {
            get { return mAccessPoint; }
            set { mAccessPoint = value; }
        }
        private string mAccessPoint = "";

        [DataMember]
        public string UserName
        {
            get { return mUserName; }
            set { mUserName = value; }
        }
        private string mUserName = "";

        [DataMember]
        public string Product
        {
            get { return mProduct; }
            set { mProduct = value; }
        }
        private string mProduct = "";

        [DataMember]
        public string ClientType
        {
            get { return mClientType; }
            set { mClientType = value; }
        }
        private string mClientType = "";

        [DataMember]
        public string ClientVersion
        {
            get { return mClientVersion; }
            set { mClientVersion = value; }
        }
        private string mClientVersion = "";

        /// <summary>
        /// Sizes and speeds are kept as strings, so whatever text the caller assigns is passed
        /// through unparsed.
        /// </summary>
        [DataMember]
        public string StorageQuota
        {
            get { return mStorageQuota; }
            set { mStorageQuota = value; }
        }
        private string mStorageQuota = "";

        /// <summary>
        /// No initializer, so both flags start false and GetString still writes them as false.
        /// </summary>
        [DataMember]
        public bool DisableSetting
        {
            get { return mDisableSetting; }
            set { mDisableSetting = value; }
        }
        private bool mDisableSetting;

        [DataMember]
        public bool DisableAttach
        {
            get { return mDisableAttach; }
            set { mDisableAttach = value; }
        }
        private bool mDisableAttach;

        [DataMember]
        public string CacheSize
        {
            get { return mCacheSize; }
            set { mCacheSize = value; }
        }
        private string mCacheSize = "";

        [DataMember]
        public string UploadSpeed
        {
            get { return mUploadSpeed; }
            set { mUploadSpeed = value; }
        }
        private string mUploadSpeed = "";

        [DataMember]
        public string DownloadSpeed
        {
            get { return mDownloadSpeed; }
            set { mDownloadSpeed = value; }
        }
        private string mDownloadSpeed = "";

        [DataMember]
        public string SyncStatus
        {
            get { return mSyncStatus; }
            set { mSyncStatus = value; }
        }
        private string mSyncStatus = "";
        /// <summary>
        /// Declared straight after the previous field with no blank line; the attribute still
        /// applies to the property that follows.
        /// </summary>
        [DataMember]
        public string SyncIcon
        {
            get { return mSyncIcon; }
            set { mSyncIcon = value; }
        }
        private string mSyncIcon = "";
        [DataMember]
        public int SyncProgress
        {
            get { return mSyncProgress; }
            set { mSyncProgress = value;}
        }
        /// <summary>
        /// Starts at -1 rather than 0, so a status whose progress was never set reports -1.
        /// </summary>
        private int mSyncProgress = -1;
        [DataMember]
        public SyncTaskStatus TaskStatus
        {
            get { return mTaskStatus; }
            set { mTaskStatus = value; }
        }
        /// <summary>
        /// No initializer; holds the default of SyncTaskStatus until assigned.
        /// </summary>
        private SyncTaskStatus mTaskStatus;
        /// <summary>
        /// Same settings as ClientCtrlStatus.GetString, so every member, including a -1 progress
        /// and false flags, is emitted.
        /// </summary>
        public string GetString()
        {
            JsonSerializerSettings json_setting = new JsonSerializerSettings();
            json_setting.DefaultValueHandling = DefaultValueHandling.Include;
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, json_setting);
        }
    }

    [DataContract(Namespace = "")]
    public class ClientSyncStatus
    {
        /// <summary>
        /// All counters start at 0 and, with Include handling, are serialized as 0 rather than left
        /// out.
        /// </summary>
        int mTotalSub;
        int mProgress;
        int mECount;
        int mFailed;
        int mPending;
        int mRunning;
        [DataMember]
        public int TotalSub
        {
            get { return mTotalSub; }
            set { mTotalSub = value; }
        }

        [DataMember]
        public int Progress
        {
            get { return mProgress; }
            set { mProgress = value; }
        }

        [DataMember]
        public int ECount
        {
            get { return mECount; }
            set { mECount = value; }
        }

        [DataMember]
        public int Failed
        {
            get { return mFailed; }
            set { mFailed = value; }
        }

        [DataMember]
        public int Pending
        {
            get { return mPending; }
            set { mPending = value; }
        }

        [DataMember]
        public int Running
        {
            get { return mRunning; }
            set { mRunning = value; }
        }
        [DataMember]
        public SyncTaskStatus TaskStatus
        {
            get { return mTaskStatus; }
            set { mTaskStatus = value; }
        }
        SyncTaskStatus mTaskStatus;
        /// <summary>
        /// Produces indented JSON of the six counters plus TaskStatus, with the same default
        /// handling as the other GetString methods.
        /// </summary>
        public string GetString()
        {
            JsonSerializerSettings json_setting = new JsonSerializerSettings();
            json_setting.DefaultValueHandling = DefaultValueHandling.Include;
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, json_setting);
        }
    }

    // Internal use to serialize JSON
    [DataContract(Namespace = "")]
    public class STaskInfoEx1
    {
        /// <summary>
        /// This class has no GetString, so callers serialize it themselves with whatever settings
        /// they choose.
        /// </summary>
        [DataMember]
        public int TotalSub
        {
            get { return mTotalSub; }
            set { mTotalSub = value; }
        }
        int mTotalSub;

        [DataMember]
        public int Running
        {
            get { return mRunning; }
            set { mRunning = value; }
        }
        int mRunning;

        [DataMember]
        public int Failed
        {
            get { return mFailed; }
            set { mFailed = value; }
        }
        int mFailed;

        [DataMember]
        public int Processed
        {
            get { return mProcessed; }
            set { mProcessed = value; }
        }
        int mProcessed;

        [DataMember]
        public int Verify
        {
            get { return mVerify; }
            set { mVerify = value; }
        }
        int mVerify;

        /// <summary>
        /// TotalSize and Processing are long, so they can hold values past the int range; the
        /// counts and Speed stay int.
        /// </summary>
        [DataMember]
        public long TotalSize
        {
            get { return mTotalSize; }
            set { mTotalSize = value; }
        }
        long mTotalSize;

        [DataMember]
        public long Processing
        {
            get { return mProcessing; }
            set { mProcessing = value; }
        }
        long mProcessing;

        [DataMember]
        public int Speed
        {
            get { return mSpeed; }
            set { mSpeed = value; }
        }
        int mSpeed;
    }
}
