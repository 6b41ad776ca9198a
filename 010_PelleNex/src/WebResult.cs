/*
 * Serializable result holding a reason text and a WebResultCode, with the same member names for
 * DataContract and Json.NET serialization. A new instance reports Fail with an empty reason until
 * its properties are set.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PelleNex
{
    [DataContract(Namespace = "")]
    public class WebResult
    {
        private string mReason = "";
        private WebResultCode mResultCode = WebResultCode.Fail;

        [DataMember]
        [JsonProperty("Reason")]
        public string Reason
        {
            get
            {
                return mReason;
            }
            set
            {
                mReason = value;
            }
        }

        [DataMember]
        [JsonProperty("ResultCode")]
        public WebResultCode ResultCode
        {
            get
            {
                return mResultCode;
            }
            set
            {
                mResultCode = value;
            }
        }
    }    
}
