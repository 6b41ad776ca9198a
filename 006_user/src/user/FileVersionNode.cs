/*
 * Holds one version of a file, built from a FileNode whose Key packs an updater id after '^' and a
 * last operation and version after '@' and '#'. The FileNode constructor peels those suffixes off
 * from right to left and keeps the full encoded key in OrigKey. The string constructor keeps only
 * a path's last segment.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;


namespace user
{
	[global::System.Runtime.Serialization.DataContractAttribute(Namespace="")]
	public class FileVersionNode
	{
		string KeyField;
		string LastModifiedField;
		string ETagField;
		Int64 SizeField;
		string context;
		Int64 versionField;
		char LastOpField = 'u';
		string OrigKeyField;
		string EDTTagField = "";

		string _rawkey;

        //
        // Updater
        string UpdateUidField = "";
        /// <summary>
        /// Both updater fields start empty. Only the '^' suffix of a FileNode key fills UpdateUid,
        /// and it is kept as raw text rather than parsed as a Guid.
        /// </summary>
        string UpdateDisplayNameField = "";
        

		// Never create via static search method
        public FileVersionNode()
        {
            KeyField = null;
            LastModifiedField = null;
            ETagField = null;
            SizeField = 0;
        }

		// Only file name will be used to create a folder node
		public FileVersionNode(String DirName)
		{
			// Strip off the last '/'
			if(DirName.EndsWith("/"))
			{
				DirName = DirName.Substring(0, DirName.Length - 1);
			}

			Int32 Pos = DirName.LastIndexOf ("/");
			if (Pos >= 0)
			{
				DirName = DirName.Substring (Pos + 1);
			}

			ETag = "";
			Key = DirName;
			LastModified = DateTime.Now.ToUniversalTime().ToString("R");
			Size = 0;
		}

		//
		// Get file version by fileNode
		//
		public FileVersionNode(FileNode Node)
		{
			// Only Key, LastModified, ETag, Context, Version and Size are copied before decoding.
			// IsFolder is not consulted, so folder keys are decoded the same way.
			Key = Node.Key;
			LastModified = Node.LastModified;
			ETag = Node.ETag;
			this.Context = Node.Context;
			this.Version = Node.Version;
			Size = Node.Size;
			OrigKey = Node.Key;

			// Extract Updater Guid
			Int32 GuidDivider = Key.LastIndexOf('^');
			if (GuidDivider != -1) 
			{
				UpdateUidField = Key.Substring(GuidDivider + 1);
				Key = Key.Substring(0, GuidDivider);
			}

			Int32 AtPos = Key.LastIndexOf("@");
			// Without '@', Version keeps the value copied from Node and LastOp keeps its default
			// 'u'.
			if(AtPos == -1)		// no other information field
				return;

			string Context = Key.Substring(AtPos);

			// Get lastop
			char[] array = Context.ToCharArray();
			if(array.Length > 2)
			{
				LastOp = array[1];
			}
			else
			{
				LastOp = 'm';		// the efsd's default, never used, because efsd always provide lastop
			}

			Key = Key.Substring(0, AtPos);
			// Get version
			AtPos = Context.IndexOf('#');
			if(AtPos == -1)
				return;

			Context = Context.Substring(AtPos+1);
			// Int64.Parse has no try here, so non-numeric text after '#' throws FormatException
			// out of the constructor.
			Int64 Version = Int64.Parse(Context);
			// Values above Int32.MaxValue have 4294967295 subtracted, so 4294967295 becomes 0 and
			// 4294967296 becomes 1.
			if(Version > 0X7fffffff)
			{
				Version -= 0XFFFFFFFF;		// It is an overflown upper 32 bit integer
			}

			this.Version = Version;

			// EDTTag gets the digits before any wrapping, for example "12" from "doc.txt@m#12".
			EDTTag = Context;
		}

		#region FileNode Members

		[DataMemberAttribute(Order=0)]
		public string Key
		{
			get {return KeyField;}
			set {KeyField = value;}
		}

		[DataMemberAttribute(Order=1)]
		public string LastModified
		{
			get {return LastModifiedField;}
			set {LastModifiedField = value;}
		}

		[DataMemberAttribute(Order=2)]
		public string ETag
		{
			get {return ETagField;}
			set {ETagField = value;}
		}

		[DataMemberAttribute(Order=3)]
		public Int64 Size
		{
            get { return SizeField; }
            set { SizeField = value; }
		}

		[DataMemberAttribute(Order=4)]
		public string Context
		{
			get {return context;}
			set {context = value;}
		}

		[DataMemberAttribute(Order=5)]
		public Int64 Version
		{
			get {return versionField;}
			set {versionField = value;}
		}

		[DataMemberAttribute(Order=6)]
		public char LastOp
		{
			get {return LastOpField;}
			set {LastOpField = value;}
		}
               
		[DataMemberAttribute(Order=7)]
		public string OrigKey
		{
			get {return OrigKeyField;}
			set {OrigKeyField = value;}
		}

		[DataMemberAttribute(Order=8)]
		public string EDTTag
		{
			get {return EDTTagField;}
			set {EDTTagField = value;}
		}


        /// <summary>
        /// Version Updater Uid
        /// </summary>
        [DataMemberAttribute(Order = 9)]
        public string UpdateUid
        {
            get { return UpdateUidField; }
            set { UpdateUidField = value; }
        }

        /// <summary>
        /// Version Updater DisplayName
        /// </summary>
        [DataMemberAttribute(Order = 10)]
        public string UpdateDisplayName
        {
            get { return UpdateDisplayNameField; }
            set { UpdateDisplayNameField = value; }
        }

		[XmlIgnore]
		public string RawKey
		{
			get {return _rawkey;}
			set {_rawkey = value;}
		}


		#endregion
	}

}
