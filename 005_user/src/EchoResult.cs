/*
 * Holds four string values as a data contract in the empty namespace, so a DataContractSerializer
 * writes them without a namespace prefix. Every property is a plain get/set over a private field
 * with no checks, so null or empty values pass through unchanged.
 */
using System;
using System.Runtime.Serialization;

namespace user
{
    [DataContract(Namespace = "")]
    public class EchoResult
    {
        String wcfpath;
        String uri;

        String uri_decode;
        String qstring;

        /// <summary>
        /// Orders 0 to 3 fix the element sequence WcfPath, AbsoluteUri, AbsoluteUriDecode,
        /// QueryString; DataContractSerializer reads members in this sequence, so reordering them
        /// breaks reading data written before.
        /// </summary>
        [DataMember(Order = 0)]
        public String WcfPath
        {
            get
            {
                return wcfpath;
            }
            set
            {
                wcfpath = value;
            }
        }

        [DataMember(Order = 1)]
        public String AbsoluteUri
        {
            get
            {
                return uri;
            }
            set
            {
                uri = value;
            }

        }

        [DataMember(Order = 2)]
        public String AbsoluteUriDecode
        {
            get
            {
                return uri_decode;
            }
            set
            {
                uri_decode = value;
            }

        }

        [DataMember(Order = 3)]
        public String QueryString
        {
            get
            {
                return qstring;
            }
            set
            {
                qstring = value;
            }

        }

        public EchoResult()
        {

        }

    }
}
