/*
 * Describes one file or folder entry with its metadata, access bits and presentation flags,
 * serialized as a data contract. Instances come from three constructors: a default one with empty
 * values, a folder one that keeps only the last path segment, and a copy one that takes another
 * node and decodes the updater Guid, last operation and version packed into its Key. FromJson
 * fills an existing instance from a parsed JSON dictionary, one key at a time. SetACE changes only
 * the read and write bits of AccessControl, through the private SetReadACE and SetWriteACE
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace user
{
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "")]
    public class FileNode
    {
        public const int ATTR_NORMAL = 0;
        public const int ATTR_MOUNT = 1;
        public const int ATTR_SHARE = 2;
        public const int ATTR_LOCAL = 3;
        public const int ATTR_PEERSHAREROOT = 4;
        public const int ATTR_PEERSHARE = 5;
        public const int ATTR_VERSIONED = 6;
        public const int ATTR_ATTACHED = 7;
        /// <summary>
        /// ACE_READ and ACE_WRITE equal the bits 1 and 2 that SetReadACE and SetWriteACE toggle in
        /// AccessControl, so the value 3 means both.
        /// </summary>
        public const int ACE_READ = 1;
        public const int ACE_WRITE = 2;

        /// <summary>
        /// This is a public field without DataMemberAttribute, so DataContractSerializer leaves it
        /// out of the serialized form.
        /// </summary>
        public List<FileNode> VerList;   // Subset

        bool IsFolderField;
        string KeyField;
        string LastModifiedField;
        string ETagField;
        Int64 SizeField;
        string iconCls;
        string context;
        Int64 versionField;
        /// <summary>
        /// Starts as 'u'. The copy constructor overwrites it only when a file key carries an '@'
        /// part, and FromJson overwrites it only when a LastOp string is present.
        /// </summary>
        char LastOpField = 'u';
        string OrigKeyField;
        int AttributeField;
        string EDTTagField = "";
        string _rawkey;
        Int64 VCount;
        /// <summary>
        /// Starts at 3, with both the read bit (1) and the write bit (2) set, so a node grants both
        /// until SetACE or FromJson changes it.
        /// </summary>
        Int32 AccessControlField = 3;
        string SPIDField = "";
        string SPVendorDataField = "";
        /// <summary>
        /// Starts as the bitwise OR of the four FileItemPermFlag values named here. FromJson can
        /// replace the whole value at once.
        /// </summary>
        UInt32 perm = FileItemPermFlag.GLAD_PERM_READ | FileItemPermFlag.GLAD_PERM_WRITE | FileItemPermFlag.GLAD_PERM_DELETE | FileItemPermFlag.GLAD_PERM_LIST;


        /// <summary>
        /// Stays Guid.Empty when no '^' suffix is decoded or when the suffix is not valid Guid
        /// text.
        /// </summary>
        Guid _LastUpdaterGuid = Guid.Empty;
        String _LastUpdateUserName = "";
        string _ItemVendorData = "";
        string _Ext = "";
        bool _LocalOnlyVersion = false;
        Int64 _LastUpdateSec = 0;  // in seconds
        bool _SupportMove = true;
        bool _SupportFolderTimeStamp;
        bool _InplaceOpen;
        bool _SupportPreview;
        bool _SupportCut = true;

        FileSysObjectType _ObjectType = FileSysObjectType.FSOT_HOME_FOLDER;

        // Never create via static search method
        public FileNode()
        {
            // Leaves Key, LastModified and ETag null and IconClass empty. Fields with
            // initializers, such as LastOp 'u' and AccessControl 3, keep those values.
            IsFolderField = false;
            KeyField = null;
            LastModifiedField = null;
            ETagField = null;
            SizeField = 0;
            iconCls = "";
        }

        // Only file name will be used to create a folder node
        public FileNode(String DirName)
        {
            // Strip off the last '/'
            if (DirName.EndsWith("/"))
            {
                DirName = DirName.Substring(0, DirName.Length - 1);
            }

            // Example: "docs/reports/" loses its trailing slash to become "docs/reports", the last
            // '/' is at index 4, and the Key becomes "reports". Only one trailing slash is
            // removed, so "a//" yields an empty Key. A null DirName throws at EndsWith.
            Int32 Pos = DirName.LastIndexOf("/");
            if (Pos >= 0)
            {
                DirName = DirName.Substring(Pos + 1);
            }

            ETag = "";
            Key = DirName;
            // Stamps the current UTC time as RFC 1123 text through the "R" format specifier.
            LastModified = DateTime.Now.ToUniversalTime().ToString("R");
            Size = 0;
            IsFolder = true;
        }

        //
        // Get file version by fileNode
        //
        public FileNode(FileNode Node)
        {
            // Only the values listed here are copied. Attribute, AccessControl, Perm, IconClass
            // and the boolean flags keep their field initializers or type defaults. OrigKey keeps
            // the full encoded key before any suffix is stripped.
            IsFolder = Node.IsFolder;
            Key = Node.Key;
            LastModified = Node.LastModified;
            ETag = Node.ETag;
            Context = Node.Context;
            Version = Node.Version;
            Size = Node.Size;
            OrigKey = Node.Key;
            SupportFolderTimeStamp = Node.SupportFolderTimeStamp;

            // Extract Updater Guid
            Int32 GuidDivider = Key.LastIndexOf('^');
            if (GuidDivider != -1) {
                // Invalid Guid text is ignored, leaving the updater at Guid.Empty, but the suffix
                // is still cut from Key below.
                try {
                    string GuidString = Key.Substring(GuidDivider + 1);
                    _LastUpdaterGuid = new Guid(GuidString);
                }
                catch (Exception) {
                }

                Key = Key.Substring(0, GuidDivider);
            }

            // Extract file context
            if (!IsFolder) {
                // Folders skip this block, so their Key keeps any '@' text and their Version stays
                // the value copied from Node.
                Int32 AtPos = Key.LastIndexOf("@");
                if (AtPos != -1) {
                    // This local variable shadows the Context property, which already holds the
                    // copied Node.Context; this block never changes the property.
                    string Context = Key.Substring(AtPos);
                    char[] array = Context.ToCharArray();

                    // Get lastop
                    if (array.Length > 2) {
                        // Example: Key "doc.txt@m#12" gives Context "@m#12" (five characters), so
                        // LastOp is 'm'. A bare "@" or "@x" has two characters or fewer and falls
                        // back to 'm'.
                        LastOp = array[1];
                    }
                    else {
                        LastOp = 'm';   // the efsd's default, never used, because efsd always provide lastop
                    }

                    // Key is cut back to "doc.txt" before the version is examined, so an early
                    // return below still leaves the stripped name.
                    Key = Key.Substring(0, AtPos);
                    // Get version
                    AtPos = Context.IndexOf('#');
                    // Without '#', Version keeps the value copied from Node and EDTTag stays
                    // empty.
                    if (AtPos == -1) {
                        return;
                    }

                    // In "@m#12", '#' sits at index 2, and the remaining text "12" is the version.
                    Context = Context.Substring(AtPos + 1);
                    Int64 Version = 0;
                    // Text that fails to parse leaves Version at 0, and that 0 then overwrites the
                    // copied Node.Version, while EDTTag still receives the raw text.
                    try {
                        Version = Int64.Parse(Context);
                    }
                    catch (Exception) {
                    }

                    // Values above Int32.MaxValue are wrapped down: 4294967295 becomes -1 and
                    // 4294967296 becomes 0.
                    if (Version > 0X7fffffff) {
                        Version -= 0X100000000;      // It is an overflown upper 32 bit integer
                    }

                    this.Version = Version;
                    // EDTTag keeps the decimal text as written, before any wrapping. For example,
                    // "4294967295" is stored here while Version becomes -1.
                    EDTTag = Context;
                }
            }
        }

        public void SetACE(ACE AccessControl)
        {
            // A null ACE leaves AccessControl unchanged. Otherwise the read and write bits are
            // each set or cleared from CanRead and CanWrite, and any higher bits are kept.
            if (AccessControl == null) {
                return;
            }

            SetReadACE(AccessControl.CanRead);
            SetWriteACE(AccessControl.CanWrite);
        }

        #region FileNode Members
        [DataMemberAttribute(Order = 0)]
        public bool IsFolder
        {
            get { return IsFolderField; }
            set { IsFolderField = value; }
        }


        [DataMemberAttribute(Order = 1)]
        public string Key
        {
            get { return KeyField; }
            set { KeyField = value; }
        }

        [DataMemberAttribute(Order = 2)]
        public string LastModified
        {
            get { return LastModifiedField; }
            set { LastModifiedField = value; }
        }

        [DataMemberAttribute(Order = 3)]
        public string ETag
        {
            get { return ETagField; }
            set { ETagField = value; }
        }

        [DataMemberAttribute(Order = 4)]
        public Int64 Size
        {
            get { return SizeField; }
            set { SizeField = value; }
        }

        [DataMemberAttribute(Order = 5)]
        public string IconClass
        {
            get { return iconCls; }
            set { iconCls = value; }
        }

        [DataMemberAttribute(Order = 6)]
        public string Context
        {
            get { return context; }
            set { context = value; }
        }

        [DataMemberAttribute(Order = 7)]
        public Int64 Version
        {
            get { return versionField; }
            set { versionField = value; }
        }

        [DataMemberAttribute(Order = 8)]
        public char LastOp
        {
            get { return LastOpField; }
            set { LastOpField = value; }
        }

        [DataMemberAttribute(Order = 9)]
        public string OrigKey
        {
            get { return OrigKeyField; }
            set { OrigKeyField = value; }
        }

        [DataMemberAttribute(Order = 10)]
        public Int32 Attribute
        {
            get { return AttributeField; }
            set { AttributeField = value; }
        }

        [DataMemberAttribute(Order = 11)]
        public string SPID
        {
            get { return SPIDField; }
            set { SPIDField = value; }
        }

        [DataMemberAttribute(Order = 12)]
        public string SPVendorData
        {
            get { return SPVendorDataField; }
            set { SPVendorDataField = value; }
        }

        [DataMemberAttribute(Order = 13)]
        public string EDTTag
        {
            get { return EDTTagField; }
            set { EDTTagField = value; }
        }

        /// <summary>
        /// 0 means has neither read nor write privillege
        /// 1 means has read privillege
        /// 2 means has write privillege
        /// 3 means has both read and write privillege
        /// </summary>
        [DataMemberAttribute(Order = 14)]
        public Int32 AccessControl
        {
            get { return AccessControlField; }
            set { AccessControlField = value; }
        }

        /// <summary>
        /// This property has no DataMemberAttribute, so DataContractSerializer omits it; XmlIgnore
        /// affects only XmlSerializer.
        /// </summary>
        [XmlIgnore]
        public string RawKey
        {
            get { return _rawkey; }
            set { _rawkey = value; }
        }

        [DataMemberAttribute(Order = 15)]
        public UInt32 Perm
        {
            get { return perm; }
            set { perm = value; }
        }

        [DataMemberAttribute(Order = 16)]
        public Int64 VersionCount
        {
            get { return VCount; }
            set { VCount = value; }
        }

        [DataMemberAttribute(Order = 17)]
        public Guid LastUpdaterGuid
        {
            get { return _LastUpdaterGuid; }
            set { _LastUpdaterGuid = value; }
        }

        [DataMemberAttribute(Order = 18)]
        public String LastUpdateUserName
        {
            get { return _LastUpdateUserName; }
            set { _LastUpdateUserName = value; }
        }

        [DataMemberAttribute(Order = 19)]
        public string ItemVendorData
        {
            get { return _ItemVendorData; }
            set { _ItemVendorData = value;}
        }

        /// <summary>
        /// Ext shares Order 19 with ItemVendorData. DataContractSerializer orders members with
        /// equal Order alphabetically by name.
        /// </summary>
        [DataMemberAttribute(Order = 19)]
        public string Ext
        {
            get { return _Ext; }
            set { _Ext = value; }
        }

        /// <summary>
        /// SupportMove, LocalOnly and the four presentation flags all use Order 20, so among
        /// themselves they serialize in name order, before LastUpdateSec at Order 21.
        /// </summary>
        [DataMemberAttribute(Order = 20)]
        public bool SupportMove
        {
            get { return _SupportMove; }
            set { _SupportMove = value; }
        }


        [DataMemberAttribute(Order = 20)]
        public bool LocalOnly
        {
            get { return _LocalOnlyVersion; }
            set { _LocalOnlyVersion = value; }
        }

        [DataMemberAttribute(Order = 21)]
        public Int64 LastUpdateSec
        {
            get { return _LastUpdateSec; }
            set { _LastUpdateSec = value; }
        }

        #region IIGPresentationItemProperties Members
        [DataMemberAttribute(Order = 20)]
        public bool SupportFolderTimeStamp
        {
            get { return _SupportFolderTimeStamp; }
            set { _SupportFolderTimeStamp = value; }
        }

        [DataMemberAttribute(Order = 20)]
        public bool InplaceOpen
        {
            get { return _InplaceOpen; }
            set { _InplaceOpen = value;}
        }

        [DataMemberAttribute(Order = 20)]
        public bool SupportPreview
        {
            get { return _SupportPreview; }
            set { _SupportPreview = value; }
        }

        [DataMemberAttribute(Order = 20)]
        public bool SupportCut
        {
            get { return _SupportCut; }
            set { _SupportCut = value; }
        }
        #endregion
        #endregion

        #region Privates
        private void SetReadACE(Boolean CanRead)
        {
            // Example: with AccessControl 3 and CanRead false, 3 & ~1 gives 2, leaving write only.
            if (CanRead) {
                AccessControlField |= 1;
            }
            else {
                AccessControlField &= ~1;
            }
        }

        private void SetWriteACE(Boolean CanWrite)
        {
            // Example: with AccessControl 0 and CanWrite true, 0 | 2 gives 2, and bit 1 is
            // untouched.
            if (CanWrite) {
                AccessControlField |= 2;
            }
            else {
                AccessControlField &= ~2;
            }
        }
        #endregion

        #region Json
        public void FromJson(Dictionary<string, object> JsonObj)
        {
            // Each key is optional: a missing key leaves the current value. A value of the wrong
            // type throws inside its own try and is skipped, so one bad field never stops the
            // rest. Unlike the copy constructor, Key is taken as given, with no decoding of '^',
            // '@' or '#'.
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

            key = "Size";
            if (JsonObj.ContainsKey(key)) {
                try {
                    // Unboxing needs the exact boxed type, so Size is set only when the parser
                    // boxed the number as Int64; an Int32 or Double value is skipped.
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

            key = "LastOp";
            if (JsonObj.ContainsKey(key)) {
                try {
                    // Only the first character of the string is kept. An empty string throws, and
                    // LastOp keeps its old value.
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

            key = "Attribute";
            if (JsonObj.ContainsKey(key)) {
                try {
                    // The number must arrive boxed as Int64 and is then narrowed to Int32; any
                    // other boxed type is skipped.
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
                    // Uses the same Int64 unboxing, then narrows to UInt32 for the permission
                    // bits.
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

            key = "LastUpdaterGuid";
            if (JsonObj.ContainsKey(key)) {
                try {
                    // The string must be in a format the Guid constructor accepts. Anything else
                    // is skipped, and the current Guid is kept.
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

            // SupportMove, LocalOnly, SupportFolderTimeStamp, InplaceOpen, SupportPreview,
            // SupportCut and RawKey are not read from JSON and keep their current values.
            key = "LastUpdateSec";
            if (JsonObj.ContainsKey(key)) {
                try {
                    LastUpdateSec = (Int64)JsonObj[key];
                }
                catch (Exception) { }
            }
        }
        #endregion
    }
}
