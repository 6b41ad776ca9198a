/*
 * Scan actions; non-DEFAULT names become the ICAP action query value.
 */
namespace com.alvovio.scanengine.api
{
    public enum Policy
    {
        SCAN = 0,
        SCANREPAIR = 1,
        SCANDELETE = 2,
        SCANREPAIRDELETE = 3,
        DEFAULT = 4,
        High_security = 5,
    }
}
