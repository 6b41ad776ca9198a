/*
 * Numeric codes for connection and scan failures; ICAPProvider and UtilityImpl put member names
 * into ScanException messages.
 */
namespace com.alvovio.scanengine.api
{
    public enum ErrorCode
    {
        CONNECTED = 0,
        ERR_SUCCESSFUL_CONN = 1,
        ERR_INVALID_HOST_ERROR = 2,
        ERR_SOCKET_ERROR = 3,
        ERR_SERVER_TOO_BUSY_ERROR = 4,
        ERR_SCAN_FAILED = 11,
        ERR_SENDING_FILE_SERVER = 12,
        ERR_RECIEVEING_RESPONSE = 13,
        ERR_INITIALIZING_STREAM_REQUEST = 14,
    }
}
