/*
 * Models a login reply: a cookie or ticket, several server endpoints, a session length, the
 * signed-in SingleUser and some client feature flags, serialized as a data contract or as XML
 * under the root name WebLoginResult. FromJson fills the same object from a parsed JSON
 * dictionary. It first unwraps an outer JsonLoginResult object if there is one, passes the
 * dictionary to the base Result, and then reads each known key in turn. Every key is optional and
 * is read in its own try block, so a missing or wrongly typed value leaves that property at its
 * current value while the other keys still load.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    [XmlRoot("WebLoginResult")]
    public class LoginResult : Result
    {
        private string cookieOrTicket = "";
        private string nsserver = "";
        private string localserver = "";
        private string relayserver = "";
        private string portalserver = "";
        /// <summary>
        /// The session length defaults to 4 and keeps that value when the JSON has no usable Hours
        /// entry.
        /// </summary>
        private int _hours = 4;
        /// <summary>
        /// Default branding text, replaced only when BrandingProductName holds a string.
        /// </summary>
        private string _BrandingProductName = "Tallanor Cloud";
        private string _WCVersion = "";

        [DataMemberAttribute(Order = 3)]
        public string Cookie
        {
            get { return cookieOrTicket; }
            set { cookieOrTicket = value; }
        }

        [DataMemberAttribute(Order = 4)]
        public string NSEndPoint
        {
            get { return nsserver; }
            set { nsserver = value; }
        }

        [DataMemberAttribute(Order = 5)]
        public string LSEndPoint
        {
            get { return localserver; }
            set { localserver = value; }
        }

        [DataMemberAttribute(Order = 6)]
        public string RelayServer
        {
            get { return relayserver; }
            set { relayserver = value; }
        }

        //in hours
        [DataMemberAttribute(Order = 7)]
        public int Hours
        {
            get { return _hours; }
            set { _hours = value; }
        }

        private SingleUser user;
        [DataMemberAttribute(Order = 8)]
        public SingleUser User
        {
            get { return user; }
            set { user = value; }
        }

        [DataMemberAttribute(Order = 9)]
        public string PortalServer
        {
            get { return portalserver; }
            set { portalserver = value; }
        }

        [DataMemberAttribute(Order = 10)]
        public string BrandingProductName
        {
            get { return _BrandingProductName; }
            set { _BrandingProductName = value; }
        }

        private bool _KeepCmdChannel = false;
        /// <summary>
        /// KeepCmdChannel shares Order 10 with BrandingProductName, and ForceVersioned shares Order
        /// 9 with PortalServer. The data contract serializer writes members of equal order
        /// alphabetically by name.
        /// </summary>
        [DataMemberAttribute(Order = 10)]
        public bool KeepCmdChannel
        {
            get { return _KeepCmdChannel; }
            set { _KeepCmdChannel = value; }
        }

        private bool _SupportSetLastModified = false;
        [DataMemberAttribute(Order = 11)]
        public bool SupportSetLastModified
        {
            get { return _SupportSetLastModified; }
            set { _SupportSetLastModified = value; }
        }

        [DataMemberAttribute(Order = 12)]
        public string WCVersion
        {
            get { return _WCVersion; }
            set { _WCVersion = value; }
        }

        private bool _forceversioned = false;
        [DataMemberAttribute(Order = 9)]
        public bool ForceVersioned
        {
            get { return _forceversioned; }
            set { _forceversioned = value; }
        }

        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            // A reply wrapped as {"JsonLoginResult": {...}} is unwrapped here, so the base class
            // and every key below read the inner object. A reply without the wrapper is read as it
            // is.
            string Keyname = "JsonLoginResult";
            if (JsonObj.ContainsKey(Keyname))
            {
                JsonObj = JsonObj[Keyname] as Dictionary<string, object>;
            }
            
            // The base Result reads its own keys from the same dictionary before any login field
            // is set.
            base.FromJson(JsonObj);

            Keyname = "Cookie";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    Cookie = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "NSEndPoint";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    NSEndPoint = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "LSEndPoint";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    LSEndPoint = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "RelayServer";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    RelayServer = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "Hours";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    // Unboxing to int works only when the stored object is a boxed int. A long,
                    // double or string throws, and the empty catch keeps the previous Hours, which
                    // is 4 on a new instance.
                    Hours = (int)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "User";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    // The nested object is parsed into a new SingleUser that is assigned only
                    // after its FromJson returns, so a failed parse leaves User unchanged instead
                    // of half filled.
                    SingleUser u = new SingleUser();
                    u.FromJson((Dictionary<string, object>)JsonObj[Keyname]);
                    User = u;
                }
                catch (Exception) { }
            }

            Keyname = "PortalServer";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    PortalServer = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "BrandingProductName";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    BrandingProductName = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "KeepCmdChannel";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    // As with Hours, the unboxing cast needs a boxed bool. Any other JSON type is
                    // ignored and the flag keeps its previous value, false on a new instance.
                    KeepCmdChannel = (bool)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "SupportSetLastModified";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    SupportSetLastModified = (bool)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "WCVersion";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    WCVersion = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "ForceVersioned";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    ForceVersioned = (bool)JsonObj[Keyname];
                }
                catch (Exception) { }
            }
        }
    }
}
