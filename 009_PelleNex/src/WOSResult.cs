/*
 * Pairs a numeric result code with optional reason text and declares the code constants. A result
 * is built from a raw code, a code and reason, a user.Result or an exception. Success is true only
 * for WOS_SUCCESS, and Reason falls back to a fixed message or the decimal code when no text is
 * stored. StatusCode maps six codes to SMBLibrary NTStatus values and everything else to
 * STATUS_INSUFFICIENT_RESOURCES. Four static instances give ready-made common results.
 */
#region
using System;
#endregion

namespace PelleNex {
  public class WOSRESULT {
		// OS
  	public const uint WOS_SUCCESS = 0x0;
	/// <summary>
	/// Codes carry one of three high halves, 0xDEAD, 0x0000 or 0xFFFF, with low halves mostly in
	/// sequence. Only WOS_SUCCESS counts as success, so a code with a zero high half, such as
	/// WOS_FILTER_INIT_PENDING, still makes Success false.
	/// </summary>
	public const uint WOS_FAIL    = 0xDEAD0001;	// all others

	public const uint WOS_CANT_INIT_COMPLETION_PORT    = 0xDEAD0002;
	public const uint WOS_ALREADY_INITIALIZED          = 0xDEAD0003;	
	public const uint WOS_CREATE_THREAD_FAILED         = 0xDEAD0004;
	public const uint WOS_CREATE_SOCKET_FAILED         = 0xDEAD0005;
	public const uint WOS_BIND_SOCKET_FAILED           = 0xDEAD0006;
	public const uint WOS_SOCKET_LISTEN_FAILED         = 0xDEAD0007;
	public const uint WOS_GET_EXTAPI_FAILED            = 0xDEAD0008;
	public const uint WOS_REG_SOCKET_FAILED            = 0xDEAD0009;
	public const uint WOS_RECV_SOCKET_FAILED           = 0xDEAD000A;
	public const uint WOS_FILTER_DATA_CONSUMED         = 0xDEAD000B;
	public const uint WOS_FILTER_NEXT                  = 0xDEAD000C;
    public const uint WOS_FILTER_NEED_MOREDATA         = 0xDEAD000D;
    public const uint WOS_LINK_FILTER_OVERFLOW         = 0xDEAD000E;
    public const uint WOS_WRITE_SOCKET_FAILED          = 0xDEAD000F;
	public const uint WOS_FILTER_INIT_ORDER_OUTSYNC    = 0xDEAD0010;	
    public const uint WOS_FILTER_INIT_PENDING          = 0x00000011;
    public const uint WOS_BUS_NEED_MORE_DATA           = 0x00000012;
    public const uint WOS_BUS_BAD_PACKET               = 0xDEAD0013;
    public const uint WOS_BUS_INVALID_CHANNEL          = 0xDEAD0014;
    public const uint WOS_BUS_CREATE_CHANNEL_FAIL      = 0xDEAD0015;    
    public const uint WOS_BUS_CHANNEL_PENDING          = 0x00000016;
    public const uint WOS_BUS_CHANNEL_AUTHFAILED       = 0xDEAD0017;
    public const uint WOS_CM_POST_QUEUE_FAILED         = 0xDEAD0018;
    public const uint WOS_CM_CONNECT_PENDING           = 0x00000019;
    public const uint WOS_CM_HOSTRESOLVE_FAIL          = 0xDEAD001A;
    public const uint WOS_CM_CONNECT_TIMEOUT           = 0xDEAD001B;
    public const uint WOS_LINK_TOOMANY_FILTER          = 0xDEAD001C;
    
    public const uint WOS_SYSCTRL_LOADDEVICE_LIST_FAIL  = 0xDEAD001D; 
    public const uint WOS_OPEN_XML_FILE_FAIL           = 0xDEAD001E;
    public const uint WOS_GET_XML_FILE_SIZE_FAIL       = 0xDEAD001F;
    public const uint WOS_READ_XML_FILE_FAIL           = 0xDEAD0020;
    public const uint WOS_DECODE_XML_FILE_FAIL         = 0xDEAD0021;
    public const uint WOS_DECODE_XML_END_EARLIER       = 0xDEAD0022;
    public const uint WOS_DECODE_XML_BAD_DATA          = 0xDEAD0024;
    public const uint WOS_DECODE_XML_BAD_NODE_NAME     = 0xDEAD0025;
    public const uint WOS_DECODE_XML_BAD_NODE_NAME_END = 0xDEAD0026;

    public const uint WOS_SYSCTRL_LOAD_DEVICE_LIB_FAIL = 0xDEAD0027; 
    public const uint WOS_SYSCTRL_GET_DEVICE_FUNC_FAIL = 0xDEAD0028; 

    public const uint WOS_SYSCTRL_START_SOCKET_LAYER_FAIL = 0xDEAD0029;
    public const uint WOS_FILTER_UNEXPECTED_DATA_READ     = 0xDEAD002A;
    public const uint WOS_FILTER_TOOMUCH_DATA_READ             = 0xDEAD002B;
    public const uint WOS_FILTER_WANT_HANDLE_DATA             = 0xDEAD002C;
    public const uint WOS_FILTER_MISMATCH_PACKET_TYPE = 0xDEAD002D;
    public const uint WOS_FILTER_MISMATCH_FILTER_ID     = 0xDEAD002E;
    public const uint WOS_FILTER_MISMATCH_CMD             = 0xDEAD002F;
        
    public const uint WOS_SERVICE_PROVIDER_DOESNT_EXIST = 0xDEAD0030;
    public const uint WOS_SPMGR_LOAD_SP_LIB_FAIL = 0xDEAD0031; 
    public const uint WOS_SPMGR_GET_SP_FUNC_FAIL = 0xDEAD0032;
    public const uint WOS_SPMGR_GET_DATABUS_FAIL = 0xDEAD0033; // can't get data bus from plugin

    public const uint WOS_BUS_GETANDLOCK_LINKHASHITEM_FAIL    = 0xDEAD0034;
    public const uint WOS_NETLINK_FAIL                         = 0xDEAD0035;
    public const uint WOS_LINK_SHUTTING_DOWN                = 0xDEAD0036;
    public const uint WOS_DECOMPRESS_FAIL                   = 0xDEAD0037;
    public const uint WOS_SYS_GET_DEVICE_FAIL                    = 0xDEAD0038;
    public const uint WOS_LINK_END_OF_DATA                    = 0xDEAD0039;
    public const uint WOS_LINK_OPERATION_NOT_ALLOWED      = 0xDEAD003A;
    public const uint WOS_LINK_DONT_SHUTDOWN                = 0xDEAD003B;
    public const uint WOS_CHANNEL_BUFFER_OVERFLOW    = 0xDEAD003C;
    public const uint WOS_DS_BAD_CHUNK_DATA                    = 0xDEAD003D;
    public const uint WOS_CHANNEL_CLOSE_UPONCOMPLETE                 = 0xDEAD003E;
    public const uint WOS_CREATE_PIPE_FAILED                 = 0xDEAD003F;
    public const uint WOS_CREATE_PROCESS_FAILED     = 0xDEAD0040;
    public const uint WOS_OPERATION_NOT_ALLOWED            = 0xDEAD0041;
    public const uint WOS_BAD_PIPE_PACKET                = 0xDEAD0042;

	public const uint WOS_METHOD_NOT_SUPPORTED       = 0xDEAD0043;
	/// <summary>
	/// Used by WR_ACCESS_DENINED, and StatusCode maps it to STATUS_ACCESS_DENIED.
	/// </summary>
	public const uint WOS_ACCESS_DENIED              = 0xDEAD0044;
	public const uint WOS_NOT_ALLOWED                = 0xDEAD0045;
  	public const uint WOS_OUT_OF_MEMORY   		     = 0xDEAD0046;
 	public const uint WOS_CONFLICT_OPERATION  		 = 0xDEAD0047;
	/// <summary>
	/// Used by WR_NOT_FOUND, and StatusCode maps it to STATUS_NO_SUCH_FILE.
	/// </summary>
	public const uint WOS_NOT_FOUND                  = 0xDEAD0048;
	public const uint WOS_EXPECT_BODY_DATA           = 0xDEAD0049;
	public const uint WOS_CREATED                    = 0xDEAD004A;
	public const uint WOS_DATA_CONTINUE              = 0xDEAD004B;
	public const uint WOS_ODBC_NEED_MORE_DATA        = 0xDEAD004C;
	public const uint WOS_ODBC_NO_DATA               = 0xDEAD004D;
	public const uint WOS_ODBC_TRUNCATED             = 0xDEAD004E;
	public const uint WOS_ODBC_CHECK_FAILED          = 0xDEAD004F;
	public const uint WOS_ODBC_SERVER_DOWN           = 0xDEAD0050;
	public const uint WOS_ODBC_UNKNOWN_ERROR         = 0xDEAD0051;
	public const uint WOS_PACKET_TOO_SMALL           = 0xDEAD0052;
	public const uint WOS_DUPLICATED                 = 0xDEAD0053;
	public const uint WOS_QUEUE_FULL                 = 0xDEAD0054;
    public const uint WOS_TRANSPORTER_DOWN           = 0xDEAD0055;
    public const uint WOS_TRANSPORTER_BUSY           = 0xDEAD0056;
    public const uint WOS_HOST_NOT_REACHED           = 0xDEAD0057;
    public const uint WOS_HOST_QUEUE_FULL            = 0xDEAD0058;
    public const uint WOS_LOAD_CFG_FULL              = 0xDEAD0059;
    public const uint WOS_VIDR_REMOTE_ROOT           = 0xDEAD005A;        
    public const uint WOS_BUS_CHANNEL_PENDING_CNT_DATA  = 0x0000005B;
    public const uint WOS_WEBDAV_SPFRMWRK_RESULT_PENDING = 0x0000005C;
    public const uint WOS_ZONE_TRANSFER_TO_PROFILE_SVR = 0x0000005D; 
    public const uint WOS_SYSCTRL_LOGIN_PENDING = 0x0000005E;
    public const uint WOS_SYSCTRL_LOGIN_CONFIG_MISSING = 0xDEAD005F;
    public const uint WOS_PMC_INIT_PROFILE_MISSING = 0xDEAD0060;
    public const uint WOS_FILE_OPEN_FAILED = 0xDEAD0061;
    public const uint WOS_TICKET_DATA_OVERFLOW = 0xDEAD0062;
    public const uint WOS_TICKET_EXPIRED = 0xDEAD0063;
    public const uint WOS_SAFECARD_NAME_TOO_BIG = 0xDEAD0064;
    public const uint WOS_FIELD_NAME_TOO_BIG = 0xDEAD0065;
	public const uint WOS_BAD_RES_URL = 0xDEAD0066;
	public const uint WOS_LOCKED = 0x00000067;
	public const uint WOS_NO_CONTENT = 0x00000068;
	public const uint WOS_TIME_OUT = 0xDEAD0069;
    public const uint WOS_MD5_HASH_FAIL = 0xDEAD006A;
    public const uint WOS_SIGN_PACKET_FAIL = 0xDEAD006B;
    public const uint WOS_VERSION_TOO_LOW = 0xDEAD006C;
    public const uint WOS_AUTHENTICATE_FAIL = 0xDEAD006D;
    public const uint WOS_ENCRYPT_FAIL = 0xDEAD006E;
    public const uint WOS_LOGIN_FAILED_HTTP = 0xDEAD006F;
    public const uint WOS_PROFILE_CORRUPTED = 0xDEAD0070;
    public const uint WOS_INVALID_PATH = 0xDEAD0071;
    public const uint WOS_UNABLE_TO_GETSTART_INFO = 0xDEAD0072;
    public const uint WOS_HTTP_CONN_FAILED = 0xDEAD0073;
    public const uint WOS_READ_FILE_FAILED = 0xDEAD0074;
    public const uint WOS_MALFORMATTED_JSON = 0xDEAD0075;
    public const uint WOS_INAVLID_JSON_OBJECT = 0xDEAD0076;
    public const uint WOS_JSON_VNAME_MISSING = 0xDEAD0077;
    public const uint WOS_JSON_VALUE_MALFORMATTED = 0xDEAD0078;
    public const uint WOS_JSON_VALUE_UNEXPECTED_END = 0xDEAD0079;
	public const uint WOS_TOO_LARGE = 0xDEAD007A;
	public const uint WOS_INIT_SETTING_FAIL = 0xDEAD007B;
	public const uint WOS_INIT_CACHE_FAIL = 0xDEAD007C;
	public const uint WOS_DATA_QUEUE_WAIT = 0xDEAD007D;
    public const uint WOS_RENAME_FAIL = 0xDEAD007F;
	public const uint WOS_CONTINUE_PROCESS = 0xDEAD0080;
	public const uint WOS_BAD_PARA = 0xDEAD0081;
    public const uint WOS_MONITOR_FAILED = 0xDEAD0082;
    public const uint WOS_RECEIVE_PENDING = 0xDEAD0083;
    public const uint WOS_PLUGIN_HOST_NOT_AVALIABLE = 0xDEAD0084;
    public const uint WOS_SERVER_LICENSE_NOT_AVALIABLE = 0xDEAD0085;
    public const uint WOS_REQUEST_TIMEOUT = 0xDEAD0086;
    public const uint WOS_WRITE_FILE_FAILED = 0xDEAD0087;
    public const uint WOS_NEED_MORE_DATA = 0xDEAD0088;
    public const uint WOS_FILE_CLOSED = 0xDEAD0089;

    public const uint WOS_NOT_SUPPORT_FILE_MOVE = 0xDEAD008A;
    public const uint WOS_FTP_DROPPED = 0xDEAD008B;

    public const uint WOS_NO_MORE_FILES = 0x0000008c;
    public const uint WOS_NO_NET = 0xDEAD008D;

    /// <summary>
    /// Has a zero high half like WOS_NO_MORE_FILES above, yet Success is false for it; StatusCode
    /// maps it to STATUS_OBJECT_NAME_COLLISION.
    /// </summary>
    public const uint WOS_ALREADY_EXIST = 0x0000008E;
    public const uint WOS_CLIENT_MOVE = 0x0000008F;
    public const uint WOS_REPEAT_OP = 0x00000090;

    public const uint WOS_LOCALFOLDER_RENAMED = 0x00000091;

    public const uint WOS_CLOUD_DOWNLOAD_TMP_FILE = 0x00000092;

    /// <summary>
    /// StatusCode maps this code to STATUS_SHARING_VIOLATION, while WOS_FILE_IS_LOCKED in the
    /// 0xFFFF group has no case and gives STATUS_INSUFFICIENT_RESOURCES.
    /// </summary>
    public const uint WOS_FILE_INUSE = 0xDEAD0093;

    public const uint WOS_BAD_STATUS = 0xDEAD0094;
    public const uint WOS_GET_CONN_FAILED = 0xDEAD0095;
    public const uint WOS_SEND_FAILED = 0xDEAD0096;
    public const uint WOS_RECV_RESP_FAILED = 0xDEAD0097;
    public const uint WOS_RECV_RESP_NULL = 0xDEAD0098;
    public const uint WOS_CLOUD_FAIL = 0xDEAD0099;
    public const uint WOS_MISSING_PARAS = 0xDEAD009A;
    public const uint WOS_UNKNOWN_METHOD = 0xDEAD009b;

    public const uint WOS_NO_CHANGE_LOG = 0xDEAD009c;
    public const uint WOS_DEST_NOT_AVA = 0xDEAD009d;
    public const uint WOS_ALREAY_CHANGED = 0xDEAD009e;

    public const uint WOS_DISCARD = 0xDEAD009f;

    public const uint WOS_FAILED_RESET = 0xDEAD00a0;
    public const uint WOS_WEB_LOGIN_PENDING = 0xDEAD00a1;
    public const uint WOS_WEB_BAD_PATCHFIE = 0xDEAD00a2;

    public const uint WOS_OPEN_SRC_DENIED = 0xDEAD00a3;

    public const uint WOS_DISK_ISSUE = 0xDEAD00a4;

	public const uint WOS_FURTHER_INFO = 0xDEAD00a5;
	
	/// <summary>
	/// Used by WR_END_OF_FILE, and StatusCode maps it to STATUS_END_OF_FILE.
	/// </summary>
	public const uint WOS_END_OF_FILE = 0xDEAD00a6;

//SC
    public const uint WOS_OPEN_ORIG_FILE_FAILED     = 0xFFFF0001;
    /// <summary>
    /// The 0xFFFF codes restart their low half at 1, so WOS_CAN_NOT_PUT and
    /// WOS_CANT_INIT_COMPLETION_PORT differ only in the high half; Success and StatusCode compare
    /// the full 32-bit value.
    /// </summary>
    public const uint WOS_CAN_NOT_PUT               = 0xFFFF0002;
    public const uint WOS_CAN_NOT_PUT_EMPTY         = 0xFFFF0003;
    public const uint WOS_MISSING_ENC_KEY           = 0xFFFF0004;
    public const uint WOS_CAN_NOT_GET               = 0xFFFF0005;
    public const uint WOS_NOT_SUPPORT_DIR_MOVE      = 0xFFFF0006;
    public const uint WOS_NO_SESSION_FACTORY        = 0xFFFF0007;
    public const uint WOS_BAD_FOLDER_NAME           = 0xFFFF0008;
    public const uint WOS_DOMAIN_NEED_VERIFICATION  = 0xFFFF0009;
    public const uint WOS_TOO_MANY_BUCKETS          = 0xFFFF000a;
    public const uint WOS_BUCKET_NOT_AVALIABLE      = 0xFFFF000b;
    public const uint WOS_BUCKET_NOT_EMTY           = 0xFFFF000c;
    public const uint WOS_EXCEED_QUOTA              = 0xFFFF000d;
    public const uint WOS_FILE_IS_LOCKED            = 0xFFFF000e;
    public const uint WOS_NOT_SUPPORT_RESUME        = 0xFFFF000f;
   
    //msc            
    
    public const uint WOS_TASK_CANCELED            = 0xFFFF007e;
    public const uint WOS_FOLDER_NOT_EMPTY         = 0xFFFF007f;
    public const uint WOS_SRC_NOT_FOUND            = 0xFFFF0080;
    public const uint WOS_DELETE_TEAMFOLDER        = 0xFFFF0081;
    public const uint WOS_DELETE_SHARED            = 0xFFFF0082;
    public const uint WOS_OPENFILE_DENIED          = 0xFFFF0083;
    public const uint WOS_FILE_UPLOADING           = 0xFFFF0084;
    public const uint WOS_MOVE_SPECIAL             = 0xFFFF0085;
    public const uint WOS_VIRUS_DETECTED           = 0xFFFF0086;
    public const uint WOS_EXCEED_TEAMFOLDE_QUOTA   = 0xFFFF0087;
    
    /// <summary>
    /// Assigned by the Exception constructor; StatusCode has no case for it, so it maps to
    /// STATUS_INSUFFICIENT_RESOURCES.
    /// </summary>
    public const uint WOS_EXCEPTION     = 0xFFFF0088;
    
    /// <summary>
    /// These fields are static but not readonly, and mReason is public and settable through Reason,
    /// so any assignment changes the result for every holder. WR_SUCCESS stores "", so its Reason
    /// returns "0".
    /// </summary>
    public static WOSRESULT WR_SUCCESS = new WOSRESULT(WOSRESULT.WOS_SUCCESS, "");
    public static WOSRESULT WR_NOT_FOUND = new WOSRESULT(WOSRESULT.WOS_NOT_FOUND, "Not found");
    public static WOSRESULT WR_END_OF_FILE = new WOSRESULT(WOSRESULT.WOS_END_OF_FILE, "End of file");
    public static WOSRESULT WR_ACCESS_DENINED = new WOSRESULT(WOSRESULT.WOS_ACCESS_DENIED, "Access Denied");

	/// <summary>
	/// Both are public and writable; Success, Reason and StatusCode read them on every access, so a
	/// later change to mErrorCode changes all three.
	/// </summary>
	public uint			mErrorCode;
	public string		mReason;
	
	/// <summary>
	/// Leaves mErrorCode at 0, which equals WOS_SUCCESS, so a default-built result reports Success
	/// true and Reason "0".
	/// </summary>
	public WOSRESULT()
	{
		
	}
	
	/// <summary>
	/// Reason stays null, so the Reason property falls back to the code's decimal text, e.g. "17"
	/// for WOS_FILTER_INIT_PENDING, or to the fixed message for WOS_LOGIN_FAILED_HTTP.
	/// </summary>
	public WOSRESULT(uint code)
	{
		this.mErrorCode = code;
	}
	
    public WOSRESULT(uint code, string Reason)
	{
		this.mErrorCode = code;
		this.mReason = Reason;
    }

    /// <summary>
    /// A null r becomes WOS_FAIL with "null result", and a successful r becomes WOS_SUCCESS with no
    /// reason. Any other r becomes WOS_FAIL carrying r.Reason, so all unsuccessful Results share
    /// one code and StatusCode maps them to STATUS_INSUFFICIENT_RESOURCES.
    /// </summary>
    public WOSRESULT(user.Result r) {
        if (r == null) {
            this.mErrorCode = WOSRESULT.WOS_FAIL;
            this.mReason = "null result";
        } else {
            if (r.Success) {
                this.mErrorCode = WOSRESULT.WOS_SUCCESS;
                return;
            }
            
            this.mErrorCode = WOSRESULT.WOS_FAIL;
            this.mReason = r.Reason;
        }
    }

    /// <summary>
    /// Keeps only e.Message under WOS_EXCEPTION; the exception's type and stack trace are not
    /// stored.
    /// </summary>
    public WOSRESULT(Exception e)
    {
        this.mErrorCode = WOSRESULT.WOS_EXCEPTION;
        this.mReason = e.Message;
    }

 	public bool Success
	{
		// Any nonzero code counts as failure, including WOS_NO_CONTENT and WOS_ALREADY_EXIST,
		// whatever group it belongs to.
		get {return mErrorCode == WOSRESULT.WOS_SUCCESS;}
	}
    /// <summary>
    /// Stored text wins whenever it is non-empty. Only without it does WOS_LOGIN_FAILED_HTTP get
    /// its fixed message, and any other code yields its unsigned decimal text, e.g.
    /// WOS_NO_MORE_FILES (0x8C) gives "140".
    /// </summary>
    public string Reason
    {
        get
        {
            if (string.IsNullOrEmpty(this.mReason) == false)
            {
                return this.mReason;
            }
            else if (this.mErrorCode == WOSRESULT.WOS_LOGIN_FAILED_HTTP)
            {
                return "Failed to connect to server";
            }
            else
            {
                return this.mErrorCode.ToString();
            }
        }
        // Setting null or empty makes the getter fall back to the fixed message or the decimal
        // code again.
        set
        {
            this.mReason = value;
        }
    }

	/// <summary>
	/// Only the six listed codes have their own NTStatus; any other, e.g. WOS_TIME_OUT or WOS_FAIL,
	/// gives STATUS_INSUFFICIENT_RESOURCES. The reason text plays no part in the mapping.
	/// </summary>
	public SMBLibrary.NTStatus StatusCode
	{
		get
		{
            switch (this.mErrorCode) {
                case WOS_SUCCESS: return SMBLibrary.NTStatus.STATUS_SUCCESS;
                case WOS_ALREADY_EXIST: return SMBLibrary.NTStatus.STATUS_OBJECT_NAME_COLLISION;
                case WOS_NOT_FOUND: return SMBLibrary.NTStatus.STATUS_NO_SUCH_FILE;
                case WOS_END_OF_FILE: return SMBLibrary.NTStatus.STATUS_END_OF_FILE;
                case WOS_ACCESS_DENIED: return SMBLibrary.NTStatus.STATUS_ACCESS_DENIED;
                case WOS_FILE_INUSE: return SMBLibrary.NTStatus.STATUS_SHARING_VIOLATION;
            }

            return SMBLibrary.NTStatus.STATUS_INSUFFICIENT_RESOURCES;
		}
	}
  }
}
