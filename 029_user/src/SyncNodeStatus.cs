/*
 * Lists node sync states, such as cloud-only, local-only and which side is newer.
 */
namespace user
{
    public enum SyncNodeStatus
    {
        synced, cloudonly, localonly, scanfailed, scanstopped, cloudnewer, localnewer, empty, hidden, system, temp
    }
}
