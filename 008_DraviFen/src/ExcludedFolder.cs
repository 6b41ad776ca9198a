using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace DraviFen
{
    /// <summary>
    /// A folder below a backup target folder that is not backed up.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ExcludedFolder
    {
        public ExcludedFolder()
        {
        }

        public ExcludedFolder(string FolderName)
        {
            this.FolderName = FolderName;
        }

        [DataMember]
        [JsonProperty("fn")]
        public string FolderName { get; set; }
    }
}
