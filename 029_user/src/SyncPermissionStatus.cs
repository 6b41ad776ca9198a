/*
 * Lists permission sync states: in progress, failed, succeeded or unknown.
 */
namespace user
{
    public enum SyncPermissionStatus
    {
        syncing, failed, succeed, unknown
    }
}
