/*
 * Lists the value kinds a setting can have, from unknown to file time.
 */
using user;

namespace PelleNex
{
    public enum GSettingType
    {
        WOS_SETTING_UNKNOWN,
        WOS_SETTING_DWORD,
        WOS_SETTING_STRING,
        WOS_SETTING_DATE,
        WOS_SETTING_BOOLEAN,
        WOS_SETTING_INFO,
        WOS_SETTING_FILETIME
    }
}
