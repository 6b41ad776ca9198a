using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace user {
  /// <summary>
  /// Values are exchanged between client and server as numbers, so new reasons must be appended
  /// only. Only the first three are pinned; every later member takes the previous value plus one,
  /// so inserting or removing one shifts all that follow.
  /// </summary>
  public enum FAILED_REASON {
    TOKEN_NULL=0,
    INFO_NULL=1,
    USERID_NULL=2,
    DIR_ALREADY_EXIST,
    SAME_NAME_FILE_EXIST,
    FOLDER_NOT_EMPTY,
    STORAGE_ACCT_ALREADY_EXIST,
    STORAGE_ACCT_NEW_FAILED,
    STORAGE_ACCT_NO_ACCT,
    AUTH_FAILED,
    SHARE_ALREADY_EXIST,
    SHARE_DOESNT_EXIST,
    NOT_SAME_DOMAIN,
    ACCESS_DENIED,
    ACCESS_DENIED_READ,
    ACCESS_DENIED_WRITE,
    ACCESS_DENIED_DELETE,
    NOT_FOUND,
    PUT_NAMEDVALUE_FAILED,
    FIRSTNAME_REQUIRED,
    LASTNAME_REQUIRED,
    EMAIL_REQUIRED,
    PASSWORD_REQUIRED,
    STORAGE_NULL,
    DOMAIN_NULL,
    ENDPOINT_NULL,
    PATTERN_TOO_GENERIC,
    NAME_ALREADY_EXIST,
    INVALID_TOKEN,
    INVALID_TOKEN_EXPIRED,
    REACH_USER_PLAN_FULLCOUNT,
    USER_PLAN_NOT_FOUND,
    TOO_MANY_FILES,
    CANT_DELETE_PUBLIC_FOLDER,
    CANT_RENAME_PUBLIC_FOLDER,
    PAYMENT_PROFILE_NOT_ACTIVE,
    EMAIL_ALREADY_EXIST,
    CANT_DELETE_SYSTEM_FOLDER,
    CANT_RENAME_SPECIAL_FOLDER,
    UNKNOWN_REASON,
    DESTINATION_NOT_AVAIL,
    NEED_PROXY_FOR_ME,
    INVALID_PATH,
    MISSING_ACCESS_POINT,
    CANT_DELETE_SPECIAL_SYS_FOLDER,
    CANT_SHARE_TO_YOURSELF,
    CANT_ACCESS_SHARE_FOLDER_WITHOUT_AUTHENTICATION,
    GUEST_USER_WRITE_ACCESS_DENIED,
    THIS_DIR_IS_READ_ONLY,
    EXCEED_QUOTA,
    EXCEED_TEAMFOLDE_QUOTA,
    CANT_TEAMFOLDER_A_SHARED_ITEM,
    CANT_SHARE_A_SHARED_ITEM,
    TEAM_USER_PLAN_NEEDTO_GREATER_3,
    ACCESS_DENIED_SUSPENDED,
    ACCESS_DENIED_NOT_IN_WHITE_LIST,
    ACCESS_DENIED_DELETED,
    NEED_CLIENT_SUPPOT,
    CONTINUE_NEEDED,
    OPERATION_NOT_ALLOWED,
    OPERATION_NOT_ALLOWED_AS_TEAM_FOLDER,
    OPERATION_NOT_ALLOWED_AS_SHARE_FOLDER,
    OPERATION_NOT_ALLOWED_AS_SHARE_FILE,
    USER_NOT_FOUND,
    STORAGE_CONFIG_NOT_COMPLETED,
    NEXT_AUTHENTICATOR,
    /// <summary>
    /// SUCCESS sits among the failure reasons, so a nonzero value does not mean failure; zero is
    /// TOKEN_NULL, not success.
    /// </summary>
    SUCCESS,
    TIMED_OUT,
    BAD_RESPONSE,
    PRODUCT_TYPE_NOT_FOUND,
    INVALID_VERSION_FORMAT,
    SESSION_TOKEN_EXPIRED,
    SERVER_BUSY,
    AUTH_CODE_NEEDED,
    ACCESS_DENIED_NOT_IN_IMPORTED_GROUP,
    VIRUS_DETECTED,
    ACCOUNT_DISABLED,
    TRIAL_EXPIRED,
    ALREADY_CHANGED,
    READ_TO_END,
    HASH_NOT_MATCH,
    PENDING_LOGIN_RESULT,
    CLIENT_NEEDS_UPGRADE,
    INVALID_S3_UPLOAD_ID,
    FAILD_CREATING_CHUNK_UPLOAD_REQUEST,
    FAILD_CREATING_COMPLETE_UPLOAD_REQUEST,
    MISSING_ETAG,
    INVALID_UPLOAD_SESSION,
    UNHANDLED_EXCEPTION,
    BAD_STATUS_CODE,
    DISK_ISSUE,
    NOT_IMPLEMENTED,
    SHARE_VIOLIATION,
    GIT_LOCK_FAILED,
    PUBLIC_LINK_EXPIRED,
    NO_PAYMENT_PROFILE,
    RANDSOME_PROTECTION_ERROR,
    NOT_LICENSED,
    NEED_CONFIG_2STEP,
    BAD_LINK,
    GENERIC_ERROR,
    ACCESS_DENIED_NON_AD_USER,
    TARGET_IS_FOLDER
  };

  /// <summary>
  /// Every member is pinned explicitly, so reordering is harmless, but a value must not be reused
  /// for another component.
  /// </summary>
  public enum SysInfoName {

    none=0,
    ns_app=1,
    storage_app=2,
    worker_node=3,
    database=4,
    license=5,
    device=6,
    server_agent=7,
    tenant_storage=8,
    server_ver=9,
    emain_svc=10

  }

  public enum SysInfoStatus {
    unknown = 0,
    good=1,
    warning=2,
    error=3
  }


  public enum SeedDataAuditType {
    info = 0,
    warning = 1,
    error= 2,   
    verbose= 3
  }

  /// <summary>
  /// Zero is unknown, so a default-initialized status reads as unknown rather than pending.
  /// </summary>
  public enum SubtaskStatus {
    unknown = 0,
    pending = 1,
    running = 2,
    failed = 3,
    skipped = 4,
    completed = 5
  }

  /// <summary>
  /// No values are pinned: star is 0, prof 1, prem 2, team 3, and reordering changes the numbers
  /// sent on the wire.
  /// </summary>
  public enum ProductEdition {
    star,
    prof,
    prem,
    team
  }


  /// <summary>
  /// Bits combine, so read plus download is 1 | 4 = 5; new permissions need the next unused bit,
  /// 1&lt;&lt;4.
  /// </summary>
  [Flags] public enum SharePermissionFlags {
    none=0,
    read=(1<<0),
    write=(1<<1),
    download=(1<<2),
    watermark=(1<<3)
  }

  /// <summary>
  /// Zero is unknown, so an unset type never matches a real object kind.
  /// </summary>
  public enum FileSysObjectType {
    FSOT_UNKNOWN=0,
    FSOT_HOME_ROOT=1,
    FSOT_HOME_FOLDER=2,
    FSOT_HOME_FILE=3,
    FSOT_TEAM_FOLDER=4,
    FSOT_LOCAL_FOLDER=5,
    FSOT_SHARE_FOLDER=6,
    FSOT_SHARE_ROOT = 7,
    FSOT_SHARE_FILE = 8,
    FSOT_FILE = 9,
    FSOT_MOUNTED_FOLDER=10,
    FSOT_WORKSPACE_ROOT=11,
    FSOT_ALIAS=12,
    FSOT_GIT=13,
    FSOT_FILE_SERVER=14,
    FSOT_CLOUD_FILE_SERVER=15,
    FSOT_REMOTE_FILE_SERVER=16,
    FSOT_BACKUP_ROOT=17,
    FSOT_BACKUP_DEVICE_ROOT=18
  };

  /// <summary>
  /// Values are pinned explicitly and run without gaps from 0 to 28, so a new operation takes 29.
  /// </summary>
  public enum FileSysOperationType
  {
    updatedescription = 0,
    addcomment = 1,
    createdir = 2,
    updatefile = 3,
    deletefile = 4,
    deletefolder = 5,
    rename = 6,
    deleteuser = 7,
    movefile = 8,
    movefolderfiles = 9,
    copyfolderfiles = 10,
    restore = 11,
    setperm = 12,
    purge = 13,
    wipe = 14,
    cmdchannel = 15,
    updateteamfolder = 16,
    linked_folder_added = 17,
    linked_folder_removed = 18,
    movefolderfilesex = 19,
    copyfolderfilesex = 20,
    accessfile = 21,
    purge_deteched_folder = 22,
    purge_deleted_folder = 23,
    purge_deleted_file = 24,
    detachstorage = 25,
    config_change = 26,
    stop_backup = 27,
    start_backup = 28
  };

  public enum FolderAclInheriteClass
  {
    this_folder = 0,
    sub_folder = 1,
    empty_subfolder = 2,
    inherited = 3
  }


  /// <summary>
  /// Here unknown is 8 rather than 0, so a default-initialized status reads as created, not
  /// unknown.
  /// </summary>
  public enum GladBackupStatus {    
    created = 0,
    seeding_createtask = 1,
    seeding = 2,
    seeding_completed = 3,
    syncing_createtask = 4,
    syncing = 5,
    sync_completed = 6,
    restore = 7,
    unknown = 8
  }

  /// <summary>
  /// Zero is pending, so an unset task status reads as pending; unknown is 5.
  /// </summary>
  public enum GladBackupTaskStatus {
    pending = 0,
    running = 1,
    failed = 2,
    succeed = 3,
    paused = 4,
    unknown = 5
  }

  public enum GladLinkedFolderType {
    ATTACHED_FOLDER = 0,
    LINKED_FOLDR = 1,
    ATTACHED_REMOTE_SHARE = 2,
    PROXIED_FOLDER = 3
  }

  /// <summary>
  /// Despite the name, this also covers desktop systems and browsers; unknown is 4, not 0, so a
  /// default value reads as ios.
  /// </summary>
  public enum MOBILE_DEVICE
  {
    ios = 0,
    android = 1,
    wphone = 2,
    winrt = 3,
    unknown = 4,
    windows = 5,
    mac = 6,
    linux = 7,
    browser = 8,
    ie = 9,
    firefox = 10,
    chrome = 11,
    safari = 12
  }

  /// <summary>
  /// Zero is failed, so an unset step reads as failure.
  /// </summary>
  public enum NEXT_STEP
  {
    failed = 0,
    formupload = 1,
    alternateurl=2,
    buildrequest=3,
    putformupload=4,
    sameetagcopydone=5
  }
}
