/*
 * Carries a user record as fourteen optional string fields, each bound by Newtonsoft.Json to a
 * camelCase JSON key. Every property uses Required.Default and NullValueHandling.Ignore. A missing
 * key or a null value therefore leaves the property null when reading, and a null property is left
 * out of the written JSON. No logic or validation lives here, so callers must allow for any field
 * being null.
 */
using Newtonsoft.Json;

namespace user
{
    public class ActiveDirectoryUserDto
    {
        /// <summary>
        /// Required.Default lets the key be absent or null without raising a serialization error.
        /// The same two settings repeat on every property below, so changing one key's rules means
        /// editing only its own attribute.
        /// </summary>
        [JsonProperty(PropertyName = "displayName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "givenName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string GivenName { get; set; }

        [JsonProperty(PropertyName = "mail", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Mail { get; set; }

        [JsonProperty(PropertyName = "mailNickname", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string MailNickname { get; set; }

        /// <summary>
        /// The onPremises-prefixed keys are separate strings. Nothing here ties them together or
        /// checks that they agree with UserPrincipalName or Mail.
        /// </summary>
        [JsonProperty(PropertyName = "onPremisesDistinguishedName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string OnPremisesDistinguishedName { get; set; }

        [JsonProperty(PropertyName = "onPremisesDomainName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string OnPremisesDomainName { get; set; }

        [JsonProperty(PropertyName = "onPremisesImmutableId", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string OnPremisesImmutableId { get; set; }

        [JsonProperty(PropertyName = "onPremisesSamAccountName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string OnPremisesSamAccountName { get; set; }

        [JsonProperty(PropertyName = "onPremisesSecurityIdentifier", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string OnPremisesSecurityIdentifier { get; set; }

        [JsonProperty(PropertyName = "onPremisesUserPrincipalName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string OnPremisesUserPrincipalName { get; set; }

        [JsonProperty(PropertyName = "surname", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Surname { get; set; }

        [JsonProperty(PropertyName = "userPrincipalName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string UserPrincipalName { get; set; }

        [JsonProperty(PropertyName = "userType", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string UserType { get; set; }

        /// <summary>
        /// Like the rest, a null PreferredName is omitted from output rather than written as null.
        /// </summary>
        [JsonProperty(PropertyName = "preferredName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string PreferredName { get; set; }        
    }
}
