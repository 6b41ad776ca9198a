namespace user
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// DNS record types; sent by name ("A", "CNAME", ...) as the API expects.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CloudflareDnsRecordType
    {
        A,
        AAAA,
        CNAME,
        MX,
        NS,
        SRV,
        TXT,
    }
}
