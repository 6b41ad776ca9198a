/*
 * Lists scan states: scanning, failed, succeeded or unknown.
 */
namespace user
{
    public enum SyncScanStatus
    {
        scanning, failed, succeed, unknown
    }
}
