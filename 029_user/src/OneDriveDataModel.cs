/*
 * Data contracts that OneDriveClient fills from the drive API's JSON. OneDriveItemsResult holds
 * one page of OneDriveItem entries plus the link to the next page, and an entry shared from
 * another drive carries a OneDriveRemoteItem whose parentReference names the drive that owns it.
 * Members without an explicit Name map to JSON keys spelled exactly like the property.
 */
using System;
using System.Runtime.Serialization;

namespace user
{
    [DataContract]
    public class OneDriveParentItem
    {
        [DataMember] 
        public string driveId { get; set; }
    }

    [DataContract]
    public class OneDriveRemoteItem
    {
        [DataMember] 
        public string id { get; set; }

        /// <summary>
        /// Typed as object because only whether the JSON value is present is carried over to the
        /// item.
        /// </summary>
        [DataMember] 
        public Object folder { get; set; }

        [DataMember] 
        public Object file { get; set; }

        [DataMember] 
        public OneDriveParentItem parentReference { get; set; }

        [DataMember] 
        public long size { get; set; }
    }

    [DataContract]
    public class OneDriveItem
    {
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string name { get; set; }

        [DataMember]
        public long size { get; set; }

        [DataMember]
        public string createdDateTime { get; set; }
        
        [DataMember]
        public string lastModifiedDateTime { get; set; }

        [DataMember]
        public Object folder { get; set; }
        
        [DataMember]
        public Object file { get; set; }

        [DataMember]
        public OneDriveRemoteItem remoteItem { get; set; }

  
    }

    [DataContract]
    public class OneDriveUploadSession
    {
        /// <summary>
        /// Deserialized with Json.NET rather than DataContractJsonSerializer.
        /// </summary>
        [DataMember] public string uploadUrl { get; set; }
    }

    [DataContract]
    public class OneDriveItemsResult
    {
        [DataMember(Order = 0)]
        public OneDriveItem[] value;

        [DataMember(Name="@odata.nextLink")]
        public string nextLink;
    }
}
