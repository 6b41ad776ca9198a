-- The user database of an installation on SQL Server: the xaf_* tables (with their indexes) that the user
-- library's GladDBSchemaMgr creates. briraTo initdb runs it batch by batch (GO lines); a batch that creates a
-- table that is there already is skipped, and [user] is replaced by the database name.
use [user]
GO
CREATE TABLE [xaf_User](
	[UserId] [bigint] IDENTITY(1000,1) NOT NULL,
	[FirstName] [nvarchar](100) NULL,
	[LastName] [nvarchar](100) NULL,
	[Password] [nvarchar](100) NOT NULL,
	[Email] [nvarchar](200) NOT NULL,
	[EmailLowerCase] [nvarchar](200) NOT NULL,
	[LastVisit] [datetime] NULL,
	[Created] [datetime] NULL,
	[Description] [nvarchar](500) NULL,
	[AssignedServer] [nvarchar](200) NULL,
	[IsActivated] [bit] NULL,
	[IsAdmin] [bit] NULL,
	[IsDeleted] [bit] NULL,
	[IsSubDomain] [bit] NULL,
	[UserGuid] [uniqueidentifier] NOT NULL,
	[DomainId] [uniqueidentifier] NULL,
	[IsRootAdmin] [bit] NULL, CONSTRAINT [PK_xaf_User] PRIMARY KEY CLUSTERED 
(
	[UserId] ASC
), CONSTRAINT [UK_User_Email] UNIQUE NONCLUSTERED 
(
	[EmailLowerCase] ASC
)
)
CREATE NONCLUSTERED INDEX [fcl_DomainId] ON [xaf_User]([DomainId] ASC)
CREATE NONCLUSTERED INDEX [fcl_firstName] ON [xaf_User]([FirstName] ASC)
CREATE NONCLUSTERED INDEX [fcl_lastName] ON [xaf_User]([LastName] ASC)
CREATE NONCLUSTERED INDEX [fcl_UserGuid] ON [xaf_User]([UserGuid] ASC)
CREATE NONCLUSTERED INDEX [fcl_isadmin] ON [xaf_User]([IsAdmin] ASC)
GO
CREATE TABLE [xaf_NamedValue](
	[pkid] [int] IDENTITY(100,1) NOT NULL,
	[UserGuid] [uniqueidentifier] NULL,
	[Name] [nvarchar](256) NULL,
	[Value] [nvarchar](max) NULL,
	[Tag] [nvarchar](160) NULL,
	[CreateTime] [datetime] NULL,
	[LastAccessTime] [datetime] NULL,
	[Status] [nvarchar](50) NULL,
	[InheritParent] [bit] NULL,
	[NvGuid] [uniqueidentifier] NULL,
	CONSTRAINT [PK_xaf_NamedValue] PRIMARY KEY CLUSTERED 
(
	[pkid] ASC),
    CONSTRAINT [UK_User_Value] UNIQUE NONCLUSTERED 
(
	[UserGuid] ASC,[Name] ASC,[Tag] ASC
)
)
CREATE NONCLUSTERED INDEX [xaf_Index_GetNamedValue] ON [xaf_NamedValue](
	[UserGuid] ASC,
	[Name] ASC,
	[Tag] ASC)
CREATE NONCLUSTERED INDEX [xaf_Index_GetValues] ON [xaf_NamedValue]([UserGuid] ASC,
	[Tag] ASC)
CREATE NONCLUSTERED INDEX [xaf_index_nametag] ON [xaf_NamedValue](
	[Name] ASC,
	[Tag] ASC)
CREATE NONCLUSTERED INDEX [xaf_index_tag] ON [xaf_NamedValue](
	[Tag] ASC)
CREATE NONCLUSTERED INDEX [xaf_index_userguid] ON [xaf_NamedValue](
	[UserGuid] ASC)
GO
CREATE TABLE [xaf_Quota](
	[pkid] [int] IDENTITY(1,1) NOT NULL,
	[UserGuid] [uniqueidentifier] NULL,
	[Used] [bigint] NULL,
	[Quota] [bigint] NULL,
	[TotalFileCount] [bigint] NULL,
	[TotalDirCount] [bigint] NULL,
	[UsedFromFolderScan] [bigint] NULL,
	[FolderScanDate] [datetime] NULL,
	[UsedFromFullScan] [bigint] NULL,
	[FullScanStartTime] [datetime] NULL,
	[FullScanEndTime] [datetime] NULL, CONSTRAINT [PK_xaf_Quota] PRIMARY KEY CLUSTERED 
(
	[pkid] ASC
))
CREATE NONCLUSTERED INDEX [xaf_index_q_userguid] ON [xaf_Quota]([UserGuid] ASC)
GO
CREATE TABLE [xaf_Share](
	[ShareUid] [uniqueidentifier] NOT NULL,
	[ShareName] [nvarchar](256) NULL,
	[Publisher] [uniqueidentifier] NULL,
	[DirLocation] [nvarchar](512) NULL,
	[CreateDate] [datetime] NULL,
	[Expiration] [datetime] NULL,
	[DomainId] [uniqueidentifier] NULL,
	CONSTRAINT [PK_xaf_Share] PRIMARY KEY CLUSTERED 
(
	[ShareUid] ASC
))
CREATE NONCLUSTERED INDEX [xaf_index_publisher] ON [xaf_Share]
(
	[Publisher] ASC
)
CREATE NONCLUSTERED INDEX [xaf_index_s_domainid] ON [xaf_Share]
(
	[DomainId] ASC
)
GO
CREATE TABLE [xaf_Permission](
	[pkid] [bigint] IDENTITY(1,1) NOT NULL,
	[ShareUid] [uniqueidentifier] NULL,
	[UserUid] [uniqueidentifier] NULL,
	[AllowDeny] [bit] NULL,
	[CanWrite] [bit] NULL,
	[CanRead] [bit] NULL,
	[DomainId] [uniqueidentifier] NULL, CONSTRAINT [PK_xaf_Permission] PRIMARY KEY CLUSTERED 
(
	[pkid] ASC
))
CREATE NONCLUSTERED INDEX [xaf_index_sp_uiid] ON [xaf_Permission]([UserUid] ASC)
CREATE NONCLUSTERED INDEX [xaf_index_sp_suidd] ON [xaf_Permission]([ShareUid] ASC)
GO
CREATE TABLE [xaf_PeerShare](
	[ShareUid] [uniqueidentifier] NOT NULL,[OwnerUid] [uniqueidentifier] NOT NULL,
	[ShareName] [nvarchar](256) NULL,
	[PathLocation] [nvarchar](2048) NOT NULL,
	[IsDir] [bit] NOT NULL,
	[CreateDate] [datetime] NOT NULL,
	[Expiration] [datetime] NOT NULL,
	[Memo] [nvarchar](1024) NULL,
	[Password] [nvarchar](100) NULL,
	[FileSize] [bigint] NULL,
	[FileEtag] [nvarchar](100) NULL,
	[ModifiedDate] [datetime] NULL, CONSTRAINT [PK_xaf_SharePeer] PRIMARY KEY CLUSTERED 
(
	[ShareUid] ASC
))
CREATE  INDEX [xaf_index_ps_oid] ON [xaf_PeerShare]
(
	[OwnerUid] ASC
)
GO
CREATE TABLE [xaf_PeerPermission](
	[PermissionUid] [uniqueidentifier] NOT NULL,
	[ShareUid] [uniqueidentifier] NOT NULL,
	[UserEmail] [nvarchar](200) NOT NULL,
	[CanWrite] [bit] NOT NULL,
	[CanRead] [bit] NOT NULL,
	[CanDelete] [bit] NOT NULL,
	[Password] [nvarchar](100) NULL,
	[Expiration] [datetime] NULL, CONSTRAINT [PK_xaf_PeerPermission] PRIMARY KEY CLUSTERED 
(
	[PermissionUid] ASC
))
CREATE NONCLUSTERED INDEX [xaf_index_pp_email] ON [xaf_PeerPermission]
(
	[UserEmail] ASC
)
GO
CREATE TABLE [xaf_Audit](
	[DomainId] [nvarchar](50) NULL,
	[UserId] [nvarchar](50) NULL,
	[UserEmail] [nvarchar](100) NULL,
	[FullName] [nvarchar](50) NULL,
	[Action] [nvarchar](50) NULL,
	[Trace] [nvarchar](max) NULL,
	[TimeStamp] [datetime] NULL
) ON [PRIMARY]
CREATE NONCLUSTERED INDEX [aud_action] ON [xaf_Audit]
(
	[Action] ASC
)
CREATE NONCLUSTERED INDEX [aud_email] ON [xaf_Audit]
(
	[UserId] ASC
)
CREATE NONCLUSTERED INDEX [aud_timestamp] ON [xaf_Audit]
(
	[TimeStamp] ASC
)
CREATE NONCLUSTERED INDEX [aud_dtime] ON [xaf_Audit]
(
	[DomainId] ASC,
	[TimeStamp] ASC
)
CREATE NONCLUSTERED INDEX [aud_uname] ON [xaf_Audit]
(
	[FullName] ASC
)
GO
CREATE TABLE [xaf_Bandwidth](
	[DomainId] [nchar](40) NULL,
	[UserId] [nchar](40) NULL,
	[SlotId] [numeric](10, 0) NULL,
	[Usage] [numeric](10, 0) NULL,[Upload] [numeric](5, 0) NULL)
CREATE NONCLUSTERED INDEX [b_userid] ON [xaf_Bandwidth]
(
	[UserId] ASC,
	[SlotId] ASC,
	[Upload] ASC
)
CREATE NONCLUSTERED INDEX [b_domainid] ON [xaf_Bandwidth]
(
	[DomainId] ASC,
	[SlotId] ASC,
	[Upload] ASC
)
CREATE NONCLUSTERED INDEX [b_slotid] ON [xaf_Bandwidth]
(		
	[SlotId] ASC
)
GO
CREATE TABLE [xaf_Devices](
	[DomainId] [nvarchar](40) NULL,
	[UserId] [nvarchar](40) NULL,
	[UserEmail] [nvarchar](60) NULL,
	[DeviceType] [nvarchar](60) NULL,
	[HostName] [nvarchar](60) NULL,
	[OsVer] [nvarchar](40) NULL,
	[ClientVer] [nvarchar](40) NULL,
	[InstanceId] [nvarchar](40) NULL,
	[LastLogin] [datetime] NULL,
	[Status] [nvarchar](40) NULL
) ON [PRIMARY]
CREATE NONCLUSTERED INDEX [device_domain] ON [xaf_Devices] (
	[DomainId] ASC)
CREATE NONCLUSTERED INDEX [device_useremail] ON [xaf_Devices] (
	[UserEmail] ASC)
CREATE NONCLUSTERED INDEX [device_userid] ON [xaf_Devices] (
	[UserId] ASC)
CREATE NONCLUSTERED INDEX [device_devicetype] ON [xaf_Devices] (
	[DeviceType] ASC)
CREATE NONCLUSTERED INDEX [device_osver] ON [xaf_Devices] (
	[OsVer] ASC)
CREATE NONCLUSTERED INDEX [device_clientver] ON [xaf_Devices] (
	[ClientVer] ASC)
CREATE NONCLUSTERED INDEX [device_lastlogin] ON [xaf_Devices] (
	[LastLogin] ASC)
CREATE NONCLUSTERED INDEX [device_status] ON [xaf_Devices] (
	[Status] ASC)
CREATE UNIQUE NONCLUSTERED INDEX [device_instanceid] ON [xaf_Devices] (
	[InstanceId] ASC)
GO
CREATE TABLE [xaf_FileChangeLog](
	[UserName] [nvarchar](50) NULL,
	[UserId] [nvarchar](50) NULL,
	[Action] [nvarchar](30) NULL,
	[FileName] [nvarchar](500) NULL,
	[ResolvedUserId] [nvarchar](50) NULL,
	[ResolvedFileName] [nvarchar](500) NULL,
	[TimeStamp] [datetime2] NULL,
	[ClientIp] [nvarchar](50) NULL,
	[DomainId] [nvarchar](50) NULL,
	[Note] [nvarchar](600) NULL,
	[ResolvedPath] [nvarchar](390) NULL,
	[HostId] [nchar](50) NULL
) ON [PRIMARY]
CREATE NONCLUSTERED INDEX [fcl_action] ON [xaf_FileChangeLog] (
	[Action] ASC)
CREATE NONCLUSTERED INDEX [fcl_filename] ON [xaf_FileChangeLog] (
	[FileName] ASC)
CREATE NONCLUSTERED INDEX [fcl_resolvedfile] ON [xaf_FileChangeLog] (
	[ResolvedFileName] ASC)
CREATE NONCLUSTERED INDEX [fcl_resolvedpath] ON [xaf_FileChangeLog] (
	[ResolvedPath] ASC)
CREATE NONCLUSTERED INDEX [fcl_timestamp] ON [xaf_FileChangeLog](
	[TimeStamp] ASC)
CREATE NONCLUSTERED INDEX [fcl_user] ON [xaf_FileChangeLog] (
	[UserName] ASC)
CREATE NONCLUSTERED INDEX [file_changes] ON [xaf_FileChangeLog] (
	[ResolvedUserId] ASC,
	[TimeStamp] ASC,
	[HostId] ASC)
CREATE NONCLUSTERED INDEX [fcl_domainid] ON [xaf_FileChangeLog] (
	[DomainId] ASC)
CREATE NONCLUSTERED INDEX [file_userchange] ON [xaf_FileChangeLog] ([UserId] ASC, [TimeStamp] ASC)
GO
CREATE TABLE [xaf_Files](
	[DomainId] [nchar](40) NULL,
	[UserId] [nchar](40) NULL,
	[FullPath] [nvarchar](400) NULL,
	[FileId] [nchar](40) NULL,
	[FileName] [nvarchar](400) NULL,
	[Size] [numeric](18, 0) NULL,
	[LastModify] [datetime] NULL,
	[PathHash] [numeric](18, 0) NULL
) ON [PRIMARY]
CREATE NONCLUSTERED INDEX [file_fname] ON [xaf_Files] (
	[FileName] ASC)
CREATE NONCLUSTERED INDEX [file_foldercontent] ON [xaf_Files] (
	[UserId] ASC,
	[PathHash] ASC)
CREATE NONCLUSTERED INDEX [file_name] ON [xaf_Files]([FullPath] ASC)
CREATE NONCLUSTERED INDEX [file_path] ON [xaf_Files] (
	[PathHash] ASC)
CREATE NONCLUSTERED INDEX [file_uid] ON [xaf_Files] (
	[UserId] ASC)
CREATE NONCLUSTERED INDEX [file_time] ON [xaf_Files] (
	[LastModify] ASC)
CREATE UNIQUE NONCLUSTERED INDEX [file_unique] ON [xaf_Files] (
	[UserId] ASC,
	[FullPath] ASC)
GO
CREATE TABLE [xaf_FileTags](
	[DomainId] [nchar](40) NULL,
	[UserId] [nchar](40) NULL,
	[FullPath] [nvarchar](400) NULL,
	[Tag] [nvarchar](100) NULL
) ON [PRIMARY]
CREATE NONCLUSTERED INDEX [file_tag] ON [xaf_FileTags] ([UserId] ASC,
	[Tag] ASC)
CREATE NONCLUSTERED INDEX [tag_file] ON [xaf_FileTags] (
	[UserId] ASC,
	[FullPath] ASC)
GO
CREATE TABLE [dbo].[xaf_FileMeta](
	[StorageType] [nchar](10),
	[Bucket] [nvarchar](64),
	[ContainerHash] [nchar](40),[FileNameHash] [nchar](40),
	[Meta] [nvarchar](400),[Tag] [nvarchar](100)
) ON [PRIMARY]
CREATE NONCLUSTERED INDEX [folder_metas] ON [dbo].[xaf_FileMeta] ([ContainerHash] ASC,
	[Tag] ASC, [StorageType] ASC,
	[Bucket] ASC)
CREATE NONCLUSTERED INDEX [file_meta] ON [dbo].[xaf_FileMeta] (
	[ContainerHash] ASC,[FileNameHash] ASC,
	[Tag] ASC, [StorageType] ASC,
	[Bucket] ASC)
CREATE NONCLUSTERED INDEX [file_meta_notag] ON [dbo].[xaf_FileMeta] (
	[ContainerHash] ASC,[FileNameHash] ASC, [StorageType] ASC,
	[Bucket] ASC)
GO
CREATE TABLE [xaf_LocalTrans](
	[UpdateTime] [datetime] NULL,
	[FileName] [nvarchar](512) NULL,
	[StringKey] [nvarchar](256) NULL,
	[LangId] [nvarchar](128) NULL,
	[StringValue] [nvarchar](1024) NULL,
    [UpdateUser] [nvarchar](128) NULL,
	[ActionStatus] [int] NULL, 
	[UniqueKey] [uniqueidentifier] ) ON [PRIMARY]
GO
CREATE TABLE [xaf_BackgroundTask](
	[TaskId] [nvarchar](40) NOT NULL,
	[TaskName] [nvarchar](40) NULL,
	[TaskDesc] [nvarchar](300) NULL,
	[TaskStatus] [nvarchar](10) NULL,
	[TaskPara1] [nvarchar](max) NULL,
	[TaskPara2] [nvarchar](max) NULL,
	[TaskPara3] [nvarchar](300) NULL,
	[TotalTaskCount] [bigint] NULL,
	[ProcessedCount] [bigint] NULL,
	[FailedTaskCount] [bigint] NULL,
	[SkippedTaskCount] [bigint] NULL,
	[LastError] [nvarchar](1200) NULL,
	[TaskLog] [nvarchar](max) NULL,
	[CreateTime] [datetime] NULL,
	[LastUpdate] [datetime] NULL
) ON [PRIMARY]
CREATE UNIQUE NONCLUSTERED INDEX [bgtask_id] ON [xaf_BackgroundTask] (
	[TaskId] ASC)
GO
CREATE TABLE [xaf_Reseller](
	[CompanyId] [nvarchar](40) NOT NULL,
	[CompanyName] [nvarchar](200) NULL,
	[ContactName] [nvarchar](200) NULL,
	[Addr1] [nvarchar](200) NULL,
	[Addr2] [nvarchar](200) NULL,
	[City] [nvarchar](100) NULL,
	[State] [nvarchar](100) NULL,
	[Zip] [nvarchar](40) NULL,
	[Country] [nvarchar](100) NULL,
	[Phone] [nvarchar](60) NULL,
	[Fax] [nvarchar](60) NULL,
	[Url] [nvarchar](300) NULL,
	[Email] [nvarchar](200) NULL,
	[EmailLowerCase] [nvarchar](200) NULL,
	[Password] [nvarchar](100) NULL,
	[UserLine] [int] NULL,
	[StorageLine] [int] NULL,
	[UserLineUsed] [int] NULL,
	[StorageLineUsed] [int] NULL,
	[Role] [nvarchar](60) NULL,
	[Rights] [nvarchar](300) NULL,
	[DomainId] [nvarchar](40) NULL,
	[CreateBy] [nvarchar](40) NULL,
	[CreateDate] [datetime] NULL
) ON [PRIMARY]
CREATE NONCLUSTERED INDEX [reseller_id] ON [xaf_Reseller] (
	[CompanyId] ASC)
CREATE NONCLUSTERED INDEX [reseller_email] ON [xaf_Reseller] (
	[EmailLowerCase] ASC)
CREATE NONCLUSTERED INDEX [reseller_domain] ON [xaf_Reseller] (
	[DomainId] ASC,
	[Role] ASC)
GO
CREATE TABLE [xaf_SubTasks](
	[TaskId] [nvarchar](40) NULL,
	[SubtaskId] [numeric](10, 0),
	[TaskName] [nvarchar](40) NULL,
	[TaskPara1] [nvarchar](1200),
	[TaskPara2] [nvarchar](1200) NULL,
	[TaskPara3] [nvarchar](300) NULL,
	[CreateTime] [datetime] NULL,
	[Status] [nvarchar](40) NULL,
	[Note] [nvarchar](1200) NULL,
) ON [PRIMARY]
CREATE NONCLUSTERED INDEX [subtask_main] ON [xaf_SubTasks] (
	[TaskId] ASC,
	[SubtaskId] ASC)
CREATE NONCLUSTERED INDEX [subtask_status] ON [xaf_SubTasks] (
	[TaskId] ASC,
	[Status] ASC)
CREATE NONCLUSTERED INDEX [subtask_task] ON [xaf_SubTasks] (
	[TaskId] ASC,
	[TaskName] ASC, 
	[TaskPara3] ASC)
GO
CREATE TABLE [xaf_Locks](
	[OwnerGuid] [uniqueidentifier] NOT NULL,
    [ObjectId] [nvarchar](512) NOT NULL,
	[LockId] [uniqueidentifier] NOT NULL,
	[Value] [nvarchar](max) NULL,
	[Tag] [nvarchar](160) NOT NULL,
	[CreateTime] [datetime] NULL,
	[LastAccessTime] [datetime] NULL,
	CONSTRAINT [UK_Lock_Value] UNIQUE NONCLUSTERED 
(
	[OwnerGuid] ASC,[ObjectId] ASC,[Tag] ASC
)
)
CREATE NONCLUSTERED INDEX [xaf_Index_GetLocks] ON [xaf_Locks](
	[OwnerGuid] ASC,
	[Tag] ASC)
CREATE NONCLUSTERED INDEX [xaf_Index_LockId] ON [xaf_Locks]([LockId] ASC)
GO
CREATE TABLE [xaf_ScoreBoard](
	[ObjectId] [uniqueidentifier] NOT NULL,
    [ObjectValue] [numeric](18, 0) NULL
    )
CREATE NONCLUSTERED INDEX [xaf_Index_GetValue] ON [xaf_ScoreBoard](
	[ObjectId] ASC)
GO
CREATE TABLE [xaf_PartnerRegister](
	[RegisterId] [nvarchar](40) NOT NULL,
	[PartnerCompanyId] [nvarchar](40) NULL,
	[UserEmail] [nvarchar](60) NULL,
	[UserEmailLowerCase] [nvarchar](60) NULL,
	[Company] [nvarchar](60) NULL,
	[Status] [nvarchar](60) NULL,
	[CreateTime] [datetime] NULL,
	[LastRecordTime] [datetime] NULL
) ON [PRIMARY]
CREATE NONCLUSTERED INDEX [pr_regid] ON [xaf_PartnerRegister]([RegisterId] ASC)
CREATE NONCLUSTERED INDEX [pr_companyid] ON [xaf_PartnerRegister]([PartnerCompanyId] ASC)
CREATE UNIQUE NONCLUSTERED INDEX [pr_email] ON [xaf_PartnerRegister]([UserEmailLowerCase] ASC)
GO
