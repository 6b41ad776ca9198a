/*
 * Maps the JSON fields id and driveType onto a drive's ID and type.
 */
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;

namespace user
{
    public class DriveProperties
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("driveType")]
        public OneDriveType DriveType { get; set; }
    }
}
