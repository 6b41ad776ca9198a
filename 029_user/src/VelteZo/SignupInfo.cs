/*
 * Holds the settings sent with a bring-your-own-account signup, such as storage keys, bucket and
 * folder, license, provider, endpoint and region, along with FileSys user, server and share
 * fields, as an XML-serializable object. Each property is a plain get/set over its own field, so
 * the field initializers are the values an XML payload leaves unset. CreateDefaultFolders turns
 * the CreateDefaultStr text into a flag, and CopyFields copies each settable property from another
 * SignupInfo onto this one.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

using user;

namespace VelteZo
{
    /// <summary>
    ///Object sent along with the Bring your Own Account
    /// </summary>
    [XmlRoot("SignupInfo")]
    public class SignupInfo :XMLBaseObject
    {
        /// <summary>
        /// Guid.Empty until a value is set or copied in.
        /// </summary>
        private Guid _guid = Guid.Empty;
        
        private bool _bring_own = false;
        private string _accessid = null;
        private string _secretkey = null;
        /// <summary>
        /// Bucket starts as an empty string, while most other text fields here start as null.
        /// </summary>
        private string _bucket = "";
        private string _folder = null;
        
        private string _license = null;

        
        
        private string _authUrl = null;
        private string _boycProvider = null;
        private string _boycEndpoint = null;
        private string _boycProviderLong = null;
        private string _storageRegion = null;
        private string _username = null;
        private string _vendordata = null;
        private string _creteDefault = null;

        /// <summary>
        /// Stored as text rather than bool, with "false" as its starting value.
        /// </summary>
        private string _InplaceVersioned = "false";
        private string _FileSvr = "";
        private string _SysShare = "";

        [DataMember(Order = 0)]
        public Guid ServiceGuid
        {
            get { return this._guid; }
            set { this._guid = value; }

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
            get { return this._accessid; }
            set { this._accessid = value; }

        }
        [DataMember(Order = 3)]
        public string SecretKey
        {
            get { return this._secretkey; }
            set { this._secretkey = value; }

        }
        [DataMember(Order = 4)]
        public string Bucket
        {
            get { return this._bucket; }
            set { this._bucket = value; }

        }

        [DataMember(Order = 5)]
        public string Folder
        {
            get { return this._folder; }
            set { this._folder = value; }

        }

        [DataMember(Order = 6)]
        public string License
        {
            get { return this._license; }
            set { this._license = value; }

        }


        [DataMember(Order = 7)]
        public string AuthUrl
        {
            get { return this._authUrl; }
            set { this._authUrl = value; }

        }

        [DataMember(Order = 8)]
        public string ByocProvider
        {
            get { return this._boycProvider; }
            set { this._boycProvider = value; }

        }
        [DataMember(Order = 9)]
        public string ByocEndpoint
        {
            get { return this._boycEndpoint; }
            set { this._boycEndpoint = value; }

        }
        [DataMember(Order = 10)]
        public string ByocProviderLong
        {
            get { return this._boycProviderLong; }
            set { this._boycProviderLong = value; }

        }
        [DataMember(Order = 11)]
        public string StorageRegion
        {
            get { return this._storageRegion; }
            set { this._storageRegion = value; }

        }

        //FileSys
        [DataMember(Order = 12)]
        public string UserName
        {
            get { return this._username; }
            set { this._username = value; }

        }

        [DataMember(Order = 11)]
        public string VendorData
        {
            get { return this._vendordata; }
            set { this._vendordata = value; }

        }

        [DataMember(Order = 11)]
        public string CreateDefaultStr
        {
            get { return this._creteDefault; }
            set { this._creteDefault = value; }

        }

        [DataMember(Order = 11)]
        public string InplaceVersioned
        {
            get { return this._InplaceVersioned; }
            set { this._InplaceVersioned = value; }

        }

        [DataMember(Order = 12)]
        public string FileSvr
        {
            get { return this._FileSvr; }
            set { this._FileSvr = value; }
        }

        [DataMember(Order = 13)]
        public string SysShare
        {
            get { return this._SysShare; }
            set { this._SysShare = value; }
        }

        /// <summary>
        /// Read-only and derived, so CopyFields does not set it and gets it only through
        /// CreateDefaultStr.
        /// </summary>
        public bool CreateDefaultFolders
        {
            get
            {
                // A missing value counts as true, so default folders are created unless a value is
                // given.
                if (string.IsNullOrEmpty(CreateDefaultStr))
                    return true;

                // The comparison ignores case, e.g. "TRUE" gives true, while "yes" or "1" give
                // false.
                if (string.Compare(CreateDefaultStr, "true",true) == 0)
                    return true;

                return false;
            }
        }


        #region methods
        /// <summary>
        /// Does nothing when o1 is null or not a SignupInfo; strings are immutable, so sharing them
        /// with the source is harmless, and Guid and bool copy by value.
        /// </summary>
        public override void CopyFields(object o1)
        {
            SignupInfo tocopy = o1 as SignupInfo;
            if (tocopy == null)
                return;

            this.BringOwnAccount = tocopy.BringOwnAccount;
            this.ServiceGuid = tocopy.ServiceGuid;
            
            this.AccessKeyId = tocopy.AccessKeyId;
            this.SecretKey = tocopy.SecretKey;
            this.Bucket = tocopy.Bucket;
            this.Folder = tocopy.Folder;
            
            this.License = tocopy.License;
                        
            this.AuthUrl = tocopy.AuthUrl;
            this.ByocEndpoint = tocopy.ByocEndpoint;
            this.ByocProvider = tocopy.ByocProvider;
            this.ByocProviderLong = tocopy.ByocProviderLong;
            this.StorageRegion = tocopy.StorageRegion;

            //FileSys
            this.UserName = tocopy.UserName;
                       
            this.VendorData = tocopy.VendorData;

            this.InplaceVersioned = tocopy.InplaceVersioned;
            // Each of the last three copies has its own try block, so an exception in one still
            // lets the next assignment run.
            try
            {
                this.CreateDefaultStr = tocopy.CreateDefaultStr;
            }
            catch (Exception) { }

            try
            {
                this.FileSvr = tocopy.FileSvr;
            }
            catch (Exception) { }

            try
            {
                this.SysShare = tocopy.SysShare;
            }
            catch (Exception) { }

        }

        #endregion


    }

}
