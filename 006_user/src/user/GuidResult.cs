/*
 * Adds a Guid and an elapsed-seconds value to Result. Its FromJson lets the base class read its
 * own keys first and then parses the "Guid" key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class GuidResult : Result
    {
        private Guid _guid = Guid.Empty;
        [DataMemberAttribute(Order = 3)]
        public Guid Guid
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

        private double _ts;
        [DataMemberAttribute(Order = 4)]
        public double LapseSeconds
        {
            get { return _ts; }
            set { _ts = value; }
        }

        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            base.FromJson(JsonObj);

            string Keyname = "Guid";
            if (JsonObj.ContainsKey(Keyname))
            {
                try 
                {
                    // The cast throws on a value that is not a string, and the Guid constructor
                    // throws on null or bad text. The empty catch then leaves Guid at its previous
                    // value, which is Guid.Empty on a new instance.
                    Guid = new Guid((string)JsonObj[Keyname]);
                }
                catch (Exception) { }
            }
        }
    }
}
