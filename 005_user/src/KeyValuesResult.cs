/*
 * Extends Result with a string-to-string dictionary, serialized as the KeyValues data member.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    // Result が成功した時には KeyValuesResult を返す
    [DataContract(Namespace = "")]
    public class KeyValuesResult : Result
    {
        /// <summary>
        /// This field has no initializer, so KeyValues stays null until it is assigned.
        /// </summary>
        private Dictionary<string, string> _keyValues;

        [DataMember(Order = 3)]
        public Dictionary<string, string> KeyValues { get => _keyValues; set => _keyValues = value; }
    }
}
