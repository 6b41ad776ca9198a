namespace user
{
    /// <summary>
    /// Backup target type
    /// </summary>
    public enum GladBackupTargetType
    {
        /// <summary>
        /// Names are lowercase with underscores; ToString and parsing use them verbatim.
        /// </summary>
        teamfolder,
        user_home,
        device,
    }
}
