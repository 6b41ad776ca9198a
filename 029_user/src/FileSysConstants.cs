namespace user
{
    /// <summary>
    /// Names of the special folders of a file-server store.
    /// </summary>
    public class FileSysConstants
    {
        public const string TrashBin = "g_trashbin";
        public const string VersionContainerName = "__vers__";
        public const string ContainersTemplatesDir = "43811DCD-8C5A-4EF9-B903-2EEA9CE88487";
        public const string AvatarsTemplatesDir = "A91B4B1A-E9A5-45B3-BD29-CE7CF649487C";
    }
}
