/*
 * Internal JSON media type strings, one plain and one with version=1.
 */
namespace user
{
    internal static class CloudflareMimeTypes
    {
        public const string Json = "application/json";
        public const string JsonV1 = "application/json;version=1";
    }
}
