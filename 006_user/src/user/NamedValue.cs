/*
 * A name and value pair with an optional Guid and a last-access time, used as a data contract and
 * filled from parsed JSON by FromJson.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class NamedValue
    {
        private string _name = "";
        [DataMemberAttribute(Order = 0)]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _value = "";
        [DataMemberAttribute(Order = 1)]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        private Guid _guid = Guid.Empty;
        [DataMemberAttribute(Order = 2)]
        public Guid NvGuid
        {
            get
            {
                return _guid;
            }
            set
            {
                _guid = value;
            }
        }

        /// <summary>
        /// Set to the local time at construction, so an instance that is never given a time reports
        /// when it was created.
        /// </summary>
        private DateTime _lastaccess = DateTime.Now;
        [DataMemberAttribute(Order = 3)]
        public DateTime LastAccessTime
        {
            get
            {
                return _lastaccess;
            }
            set
            {
                _lastaccess = value;
            }
        }

        /// <summary>
        /// The method is virtual so derived types can read more keys. Only Name and Value are read
        /// here, so NvGuid and LastAccessTime keep their defaults. A missing key keeps "", and a
        /// JSON null sets the property to null because casting null to string succeeds. Any value
        /// that is not a string throws inside the try and is ignored.
        /// </summary>
        public virtual void FromJson(Dictionary<string, object> JsonObj)
        {
            string Keyname = "Name";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    Name = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }

            Keyname = "Value";
            if (JsonObj.ContainsKey(Keyname))
            {
                try
                {
                    Value = (string)JsonObj[Keyname];
                }
                catch (Exception) { }
            }
        }
    }
}
