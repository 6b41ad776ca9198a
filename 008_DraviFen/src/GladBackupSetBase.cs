/*
 * Holds the identity fields of a backup set: name, Guid id, device id, and the default and paused
 * flags. They serialize under short Json.NET property names and are also marked for DataContract
 * serialization. GetString and FromString form the stored round trip: JSON longer than 5000
 * characters is compressed and prefixed with "GZIP", and FromString strips that prefix and
 * decompresses before deserializing into the requested type.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using user;

namespace DraviFen
{
	[DataContract(Namespace = "")]
	public class GladBackupSetBase
	{
		[DataMember]
		[JsonProperty("sn")]
		public string SetName { get => mName; set => mName = value; }

		[DataMember]
		[JsonProperty("si")]
		public Guid SetId { get => mID; set => mID = value; }

		[DataMember]
		[JsonProperty("did")]
		public string DeviceId { get => mDeviceId; set => mDeviceId = value; }

		[DataMember]
		[JsonProperty("mds")]
		public bool DefaultBackupSet { get => mDefaultSet; set => mDefaultSet = value; }

		[DataMember]
		[JsonProperty("pau")]
		public bool Paused { get => mPaused; set => mPaused = value; }

		private string mName = "";
		private Guid mID;
		private string mDeviceId = "";
		private bool mDefaultSet;
		private bool mPaused;

		public string GetString()
		{
			string str = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings()
			{
				DefaultValueHandling = DefaultValueHandling.Ignore
			});
			return str.Length > 5000 ? "GZIP" + StringCompressor.ZipToString(str): str;
        }

		public static T FromString<T>(string s)
		{
			if (s.StartsWith("GZIP")) {
				s = StringCompressor.UnzipFromString(s.Substring("GZIP".Length));
			}
			return JsonConvert.DeserializeObject<T>(s);
		}
	}
}
