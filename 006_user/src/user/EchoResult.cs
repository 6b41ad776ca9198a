/*
 * Carries four strings, a service path, an absolute URI in raw and decoded form, and a query
 * string, serialized as data contract members in Orders 0 to 3.
 */
using System.Runtime.Serialization;

namespace user
{
    /// <summary>
    /// An empty Namespace puts the serialized elements in no XML namespace.
    /// </summary>
    [DataContract(Namespace="")]
    public class EchoResult
    {
        string wcfpath;
        string uri, uri_decode;
        string qstring;

        [DataMember(Order = 0)]
        public string WcfPath { get { return wcfpath; } set { wcfpath = value; } }
        
        [DataMember(Order = 1)]
        public string AbsoluteUri { get { return uri; } set { uri = value; } }

        [DataMember(Order = 2)]
        public string AbsoluteUriDecode { get { return uri_decode; } set { uri_decode = value; } }

        [DataMember(Order = 3)]
        public string QueryString { get { return qstring; } set { qstring = value; } }

        
    }
}
