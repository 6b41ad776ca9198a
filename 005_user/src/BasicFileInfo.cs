/*
 * Carries metadata for one file or folder as a data contract derived from Result: existence, size,
 * ETag, timestamps, path, name, key and owner. Each value sits in a private field behind a plain
 * get/set property, and nothing is computed or checked. Values come from whoever fills the object
 * and leave through serialization. The empty contract namespace makes the elements serialize
 * without an XML namespace.
 */
using System;
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class BasicFileInfo : Result
    {
        private Boolean _exist;
         private Int64 _size;
        private String _etag;
        private String _lastmodified;

        [DataMember(Order=3)]
        public bool FileExist
        {
            set { this._exist = value; }
            get { return this._exist; }
        }

        [DataMember(Order = 4)]
        public Int64 Size
        {
            set { this._size = value; }
            get { return this._size; }
        }

        [DataMember(Order = 5)]
        public String ETag
        {
            set { this._etag = value; }
            get { return this._etag; }
        }

        [DataMember(Order = 6)]
        public String LastModified
        {
            set { this._lastmodified = value; }
            get { return this._lastmodified; }
        }

        private Boolean _IsFolder = false;

        [DataMember(Order = 7)]
        public bool IsFolder
        {
            set { this._IsFolder = value; }
            get { return this._IsFolder; }
        }

		private String _LastUpload = "";

		/// <summary>
		/// FileExist also uses Order 3, and a DataContractSerializer breaks Order ties
		/// alphabetically, so FileExist is written before LastUpload.
		/// </summary>
		[DataMember(Order = 3)]
		public String LastUpload
		{
			set { this._LastUpload = value; }
			get { return this._LastUpload; }
		}
		private String mFullPath = "";

		/// <summary>
		/// Members with no Order (FullPath, FileName, FileKey, OwnerId, WebAccessOnly) are written
		/// before every ordered member, sorted alphabetically among themselves.
		/// </summary>
		[DataMember]
		public String FullPath
		{
			set
			{
				mFullPath = value;
			}

			get
			{
				return mFullPath;
			}
		}


		private String mFileName = "";
		[DataMember]
		public String FileName
		{
			set
			{
				mFileName = value;
			}

			get
			{
				return mFileName;
			}
		}

		private String mFileKey = "";

		[DataMember]
		public String FileKey
		{
			set
			{
				mFileKey = value;
			}

			get
			{
				return mFileKey;
			}
		}


		private String mOwnerId = "";
		[DataMember]
		public String OwnerId
		{
			set
			{
				mOwnerId = value;
			}
			get
			{
				return mOwnerId;
			}
		}

		private Boolean _WebAccessOnly = false;
		[DataMember]
		public Boolean WebAccessOnly
		{
			set { this._WebAccessOnly = value; }
			get { return this._WebAccessOnly; }
		}
    }
}
