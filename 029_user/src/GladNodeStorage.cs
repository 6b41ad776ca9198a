namespace user
{
    /// <summary>
    /// Names of the version store on a storage node: old copies of a file go to the version folder
    /// beside it as "name@@ticks", so splitting such a name on VersionDelim gives name, "" and ticks.
    /// </summary>
    public static class GladNodeStorage
    {
        public const string VersionFolder = FileSysConstants.VersionContainerName;
        public const char VersionDelim = '@';
    }
}
