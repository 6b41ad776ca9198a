/*
 * Holds one signup's service settings as a plain property bag: service GUID, own-account flag,
 * access key and secret, bucket and folder, license, auth URL, provider name, endpoint and long
 * name, storage region and user name. XMLBaseObject turns it to and from XML. On load, fromXml
 * builds a fresh SignupInfo and passes it to CopyFields, which copies each property onto this
 * instance, so a property that CopyFields does not copy is lost on load.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using user;

namespace LorneVan
{
    [XmlRoot("SignupInfo")]
    public class SignupInfo : XMLBaseObject
    {
        /// <summary>
        /// Starts as Guid.Empty, so a signup that never set a service reads back as the all-zero
        /// GUID rather than null.
        /// </summary>
        private Guid _guid = Guid.Empty;
        private bool _bring_own;
        private string _accessid;
        private string _secretkey;
        /// <summary>
        /// Unlike the other string fields, which start as null, Bucket starts as an empty string.
        /// </summary>
        private string _bucket = "";
        private string _folder;
        private string _license;

        private string _authUrl;
        private string _boycProvider;
        private string _boycEndpoint;
        private string _boycProviderLong;
        private string _storageRegion;
        private string _username;

        /// <summary>
        /// The Order values run 0 to 12 in declaration order, one per property.
        /// </summary>
        [DataMember(Order = 0)]
        public Guid ServiceGuid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        [DataMember(Order = 1)]
        public bool BringOwnAccount
        {
            get { return _bring_own; }
            set { _bring_own = value; }
        }

        [DataMember(Order = 2)]
        public string AccessKeyId
        {
            get { return _accessid; }
            set { _accessid = value; }
        }

        [DataMember(Order = 3)]
        public string SecretKey
        {
            get { return _secretkey; }
            set { _secretkey = value; }
        }

        [DataMember(Order = 4)]
        public string Bucket
        {
            get { return _bucket; }
            set { _bucket = value; }
        }

        [DataMember(Order = 5)]
        public string Folder
        {
            get { return _folder; }
            set { _folder = value; }
        }

        [DataMember(Order = 6)]
        public string License
        {
            get { return _license; }
            set { _license = value; }
        }

        [DataMember(Order = 7)]
        public string AuthUrl
        {
            get { return _authUrl; }
            set { _authUrl = value; }
        }

        [DataMember(Order = 8)]
        public string ByocProvider
        {
            get { return _boycProvider; }
            set { _boycProvider = value; }
        }

        [DataMember(Order = 9)]
        public string ByocEndpoint
        {
            get { return _boycEndpoint; }
            set { _boycEndpoint = value; }
        }

        [DataMember(Order = 10)]
        public string ByocProviderLong
        {
            get { return _boycProviderLong; }
            set { _boycProviderLong = value; }
        }

        [DataMember(Order = 11)]
        public string StorageRegion
        {
            get { return _storageRegion; }
            set { _storageRegion = value; }
        }

        [DataMember(Order = 12)]
        public string UserName
        {
            get { return _username; }
            set { _username = value; }
        }

        /// <summary>
        /// XMLBaseObject.fromXml calls this with a newly deserialized instance; all 13 properties
        /// are copied by plain assignment, so string references and the GUID value move straight
        /// across.
        /// </summary>
        public override void CopyFields(Object o1)
        {
            SignupInfo other = o1 as SignupInfo;
            // A null argument or an object of another type leaves this instance unchanged, without
            // an error.
            if (other == null) return;

            BringOwnAccount = other.BringOwnAccount;
            ServiceGuid = other.ServiceGuid;
            AccessKeyId = other.AccessKeyId;
            SecretKey = other.SecretKey;
            Bucket = other.Bucket;
            Folder = other.Folder;
            License = other.License;

            AuthUrl = other.AuthUrl;
            ByocEndpoint = other.ByocEndpoint;
            ByocProvider = other.ByocProvider;
            ByocProviderLong = other.ByocProviderLong;
            StorageRegion = other.StorageRegion;
            UserName = other.UserName;
        }
    }
}
