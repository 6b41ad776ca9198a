/*
 * Describes one storage target, with name, id, endpoint, type, quota, expiry, credentials, bucket,
 * folder, region and related strings, and serializes to XML under a StorageDescriptor root
 * element. XmlIgnore keeps the access flags, the directory flag, the file size and the Publisher
 * alias properties out of the XML. Two constructors fill a local-share descriptor from share
 * records, and CopyFields overwrites this instance from another descriptor through the same
 * property setters, so the Guid and Expire parsing rules apply to copies too.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace user
{
    [XmlRoot("StorageDescriptor")]
    public class VelteZoDescriptor : XMLBaseObject
    {
        string _serviceName = "Tallanor Storage";

        /// <summary>
        /// Each descriptor gets its own ACE, so read and write both start granted until a
        /// constructor or caller changes them.
        /// </summary>
        [XmlIgnore]
        public ACE AccessControl = new ACE();

        Guid _serviceGuid = System.Guid.Empty;

        string _serviceEndpoint = "";

        int _serviceType = 0;

        int _quota = 0;

        DateTime _expires = DateTime.MaxValue;

        string _alias = "";

        string _username;

        string _accessid;

        string _secretkey;

        /// <summary>
        /// Bucket starts as an empty string while the other credential and location strings start
        /// null.
        /// </summary>
        string _bucket = "";

        string _folder;

        string _vendorData;


        string _Loc;

        string _LocalMode;

        string _accesspoint;

        string _region;

        string _storageName;

        string _StorageType;

        string _HostId;

        string _ImpersonationMode;

        bool _DARE = false;

        [XmlIgnore]
        public bool IsDir { get; set; }

        [XmlIgnore]
        public long FileSize { get; set; }
        
        [DataMember(Order = 0)]
        public string Name
        {
            get
            {
                return _serviceName;
            }
            set
            {
                _serviceName = value;
            }
        }

        /// <summary>
        /// Stored as a System.Guid and exposed as hyphenated text; the setter parses with new Guid,
        /// which throws on null or on text that is not a GUID.
        /// </summary>
        [DataMember(Order = 1)]
        public string Guid
        {
            get
            {
                return _serviceGuid.ToString();
            }
            set
            {
                _serviceGuid = new Guid(value);
            }
        }

        [DataMember(Order = 2)]
        public string Endpoint
        {
            get
            {
                return _serviceEndpoint;
            }
            set
            {
                _serviceEndpoint = value;
            }
        }


        /// <summary>
        /// Has no DataMember attribute, but as a public read-write property without XmlIgnore it is
        /// still written to XML.
        /// </summary>
        public int ServiceType
        {
            get
            {
                return _serviceType;
            }
            set
            {
                _serviceType = value;
            }
        }

        [DataMember(Order = 4)]
        public int Quota
        {
            get
            {
                return _quota;
            }
            set
            {
                _quota = value;
            }
        }

        /// <summary>
        /// The getter converts to UTC and formats with the "u" pattern, yyyy-MM-dd HH:mm:ssZ;
        /// DateTime.Parse reads that trailing Z back into local time, so a get-then-set round trip
        /// keeps the moment to the second and drops fractions.
        /// </summary>
        [DataMember(Order = 5)]
        public string Expire
        {
            get
            {
                return _expires.ToUniversalTime().ToString("u");
            }
            set
            {

                // A null or unparsable value sets the expiry to the current time instead of
                // keeping the previous value.
                if (value == null)
                {
                    _expires = DateTime.Now;
                    return;
                }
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


        [DataMember(Order = 6)]
        public string NameAlias
        {
            get
            {
                return _alias;
            }
            set
            {
                _alias = value;
            }
        }

        [DataMember(Order = 7)]
        public string UserName
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
            }
        }
        [DataMember(Order = 8)]
        public string AccessKeyId
        {
            get
            {
                return _accessid;
            }
            set
            {
                _accessid = value;
            }
        }
        [DataMember(Order = 9)]
        public string SecretKey
        {
            get
            {
                return _secretkey;
            }
            set
            {
                _secretkey = value;
            }
        }

        [DataMember(Order = 10)]
        public string Bucket
        {
            get
            {
                return _bucket;
            }
            set
            {
                _bucket = value;
            }
        }

        [DataMember(Order = 11)]
        public string Folder
        {
            get
            {
                return _folder;
            }
            set
            {
                _folder = value;
            }
        }

        [DataMember(Order = 12)]
        public string VendorData
        {
            get
            {
                return _vendorData;
            }
            set
            {
                _vendorData = value;
            }
        }

        [DataMember(Order = 12)]
        public string Loc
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

        [DataMember(Order = 12)]
        public string LocalMode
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

        [DataMember(Order = 13)]
        public string AccessPoint
        {
            get
            {
                return _accesspoint;
            }
            set
            {
                _accesspoint = value;
            }
        }

        [DataMember(Order = 14)]
        public string StorageRegion
        {
            get
            {
                return _region;
            }
            set
            {
                _region = value;
            }
        }

        [DataMember(Order = 15)]
        public string StorageName
        {
            get
            {
                return _storageName;
            }
            set
            {
                _storageName = value;
            }
        }

        [DataMember(Order = 15)]
        public string StorageType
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

        [DataMember(Order = 15)]
        public string HostId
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

        [DataMember(Order = 15)]
        public string ImpersonationMode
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

        [DataMember(Order=16)]
        public bool DataAtRestEncryption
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

        /// <summary>
        /// Publisher_UserGuid is another name for AccessKeyId, and Publisher_NvGuid and
        /// Publisher_ShareGuid both store into the SecretKey field, so setting any one changes
        /// every property on the same field.
        /// </summary>
        [XmlIgnore]        
        public string Publisher_UserGuid { get { return _accessid; } set{_accessid=value;} }

        [XmlIgnore]
        public string Publisher_NvGuid { get { return _secretkey; } set { _secretkey = value; } }

        [XmlIgnore]
        public string Publisher_ShareGuid { get { return _secretkey; } set { _secretkey = value; } }

        public VelteZoDescriptor()
        {

        }

        /// <summary>
        /// Builds a local-share descriptor: ServiceType becomes LocalShare, the publisher id goes
        /// into AccessKeyId, and the share's name, directory and read and write flags are copied; a
        /// null share throws NullReferenceException.
        /// </summary>
        public VelteZoDescriptor(ShareForSys share)
        {
            ServiceType = (int)ComputerServiceType.LocalShare;
            Publisher_UserGuid = share.PublisherId.ToString();
            Name = share.ShareName;

            Folder = share.Dir;
            AccessControl.CanRead = share.CanRead;
            AccessControl.CanWrite = share.CanWrite;
        }

        /// <summary>
        /// Same mapping as the ShareForSys constructor, with the owner id as publisher and
        /// PathLocation as the folder.
        /// </summary>
        public VelteZoDescriptor(PeerShareReceived share)
        {
            ServiceType = (int)ComputerServiceType.LocalShare;
            Publisher_UserGuid = share.OwnerUid.ToString();
            Name = share.ShareName;
            Folder = share.PathLocation;

            AccessControl.CanRead = share.CanRead;
            AccessControl.CanWrite = share.CanWrite;
        }


        /// <summary>
        /// Returns without change when the argument is null or not a VelteZoDescriptor; otherwise
        /// copies each serialized property, while AccessControl, IsDir and FileSize keep this
        /// instance's values.
        /// </summary>
        public override void CopyFields(Object o1)
        {
            VelteZoDescriptor xsd = o1 as VelteZoDescriptor;
            if (xsd == null)
                return;

            Name = xsd.Name;
            // Copied as text, so the Guid setter parses it again.
            Guid = xsd.Guid;
            Endpoint = xsd.Endpoint;
            ServiceType = xsd.ServiceType;
            Quota = xsd.Quota;
            // Passes through the "u" text form, so the copied expiry loses fractions of a second.
            Expire = xsd.Expire;
            NameAlias = xsd.NameAlias;
            UserName =  xsd.UserName;
            AccessKeyId = xsd.AccessKeyId;
            SecretKey = xsd.SecretKey;
            Bucket = xsd.Bucket;
            Folder = xsd.Folder;
            AccessPoint = xsd.AccessPoint;
            StorageRegion = xsd.StorageRegion;

            VendorData = xsd.VendorData;

            StorageName = xsd.StorageName;
            StorageType = xsd.StorageType;
            
            HostId = xsd.HostId;
            ImpersonationMode = xsd.ImpersonationMode;
            DataAtRestEncryption = xsd.DataAtRestEncryption;

            LocalMode = xsd.LocalMode;

            try
            {
                Loc = xsd.Loc;
            }
            catch (Exception)
            { 
            }
        }


    }//end
}
