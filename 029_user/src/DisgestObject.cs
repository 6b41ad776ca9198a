/*
 * Serializable data contract that carries a single string value, FormDigestValue.
 */
using System.Runtime.Serialization;
namespace user
{
    [DataContractAttribute]
    public class DisgestObject
    {
        /// <summary>
        /// This is the contract's only serialized member.
        /// </summary>
        [DataMemberAttribute]
        public string FormDigestValue { get; set; }
    }
}
