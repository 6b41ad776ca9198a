/*
 * Describes one folder link as a data contract in the empty namespace: cloud and local paths,
 * owner and host ids, a host name and a link type, all plain get/set. DisplayTrash turns the link
 * type into an inline CSS display rule that hides an element for root and proxied links.
 */
using System;
using System.Runtime.Serialization;

namespace user
{
    /*
    If CloudFolder is:
        /
        /GLAD_LINK_HOST_NAME/
        /GLAD_LINK_HOST_NAME/ATTACHED_FOLDER/
        /GLAD_LINK_HOST_NAME/PROXIED_FOLDER/
    */

    [DataContract(Namespace = "")]
    public class GladLinkedFolder
    {
        /* something like
                /<owner id>/<host id>/
                /3/6bfdb291-467b-4e1c-bed1-b3025c34a03d/
        */
        String mCloudFolder;
        [DataMember]
        public String CloudFolder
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

        /* something like
           e:/messages.txt
         */
        String mLocalFolder;
        [DataMember]
        public String LocalFolder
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

        String mOwnerId;
        [DataMember]
        public String OwnerId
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

        String mHostId;
        [DataMember]
        public String HostId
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

        /// <summary>
        /// New instances start as ATTACHED_FOLDER, but DataContractSerializer skips field
        /// initializers, so a deserialized object with no Type element holds the enum's zero value
        /// instead.
        /// </summary>
        GladLinkedFolderType mType = GladLinkedFolderType.ATTACHED_FOLDER;
        [DataMember]
        public GladLinkedFolderType Type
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

        [DataMember]
        public String HostName
        {
            get;
            set;
        }

        /// <summary>
        /// Not a DataMember, so it is computed on each read and never serialized; ROOT and
        /// PROXIED_FOLDER give "display:none;", while every other type, ATTACHED_FOLDER included,
        /// gives "display:inline-block;".
        /// </summary>
        public String DisplayTrash
        {
            get
            {
                if (Type == GladLinkedFolderType.ROOT || Type == GladLinkedFolderType.PROXIED_FOLDER)
                    return "display:none;";
                return "display:inline-block;";
            }
        }
        public GladLinkedFolder()
        {
 
        }
    }
}
