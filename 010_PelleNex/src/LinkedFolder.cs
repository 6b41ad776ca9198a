/*
 * Holds one linked-folder record: a cloud folder path, a local folder path, owner and host ids, a
 * host name and a user.GladLinkedFolderType value. Each property reads and writes its private
 * field directly, with no checks, so strings that were never set stay null.
 */
using System;

namespace PelleNex

{
    public class LinkedFolder
    {
        private string mCloudFolder;        
        private string mLocalFolder;

        private string mOwnerId;
        private string mHostId;
        private string mHostName;
        /// <summary>
        /// Holds the enum's zero value until Type is assigned.
        /// </summary>
        private user.GladLinkedFolderType mType;
        
        public string CloudFolder
        {
            get
            {
                return mCloudFolder;
            }

            set
            {
                mCloudFolder = value;
            }
        }

        public string LocalFolder
        {
            get
            {
                return mLocalFolder;
            }

            set
            {
                mLocalFolder = value;
            }
        }

        public string OwnerId
        {
            get
            {
                return mOwnerId;
            }

            set
            {
                mOwnerId = value;
            }
        }

        public string HostId
        {
            get
            {
                return mHostId;
            }

            set
            {
                mHostId = value;
            }
        }

        public user.GladLinkedFolderType Type
        {
            get
            {
                return mType;
            }

            set
            {
                mType = value;
            }
        }

        public string HostName
        {
            get
            {
                return mHostName;
            }

            set
            {
                mHostName = value;
            }
        }
    }
}
