namespace com.alvovio.scanengine.api
{
    /// <summary>
    /// Values 300 to 305 are library codes, not ICAP status numbers; the comment above each member
    /// gives the ICAP status it stands for.
    /// </summary>
    public enum FileScanStatus{
        //ICAP/1.0 200 OK
        CLEAN = 300,
        //ICAP/1.0 201 CREATED
        INFECTED = 301,
        //ICAP/1.0 205 RESET CONTENT
        UNREPAIRABLE = 302,
        //ICAP/1.0 500 INTERNAL SERVER ERROR
        SCANNING_PROBLEM = 303,
        //ICAP/1.0 502 BAD GATEWAY
        FILE_NOT_ACCESSIBLE = 304,
        //ICAP/1.0 539 UNSUPPORTED FILE TYPE
        LICENSE_NA = 305,
        //ICAP/1.0 400 BAD REQUEST
        BAD_ICAP_REQUEST = 400
    }
}
