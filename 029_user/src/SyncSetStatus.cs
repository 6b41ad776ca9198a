namespace user
{
    /// <summary>
    /// Sync state a server agent reports with its device entry; 0 means all its sync sets are in
    /// sync.
    /// </summary>
    public enum SyncSetStatus
    {
        InSync = 0
    }
}
