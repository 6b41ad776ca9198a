-- The scanfile database on SQL Server: the files the antivirus scan (the ICAP scan engine, FilterAlvovio)
-- found infected, kept in quarantine. briraTo looks for a table whose name starts with qua_ to tell that
-- the schema is there. Runs batch by batch (GO lines); a batch that creates a table that is there already
-- is skipped.
use [scanfile]
GO
CREATE TABLE [qua_Files](
	[FileId] [uniqueidentifier] NOT NULL,
	[DomainId] [nvarchar](40) NULL,
	[UserId] [nvarchar](40) NULL,
	[FullPath] [nvarchar](3000) NULL,
	[FileStatus] [nvarchar](40) NULL,
	[TotalInfection] [int] NULL,
	[ViolationName] [nvarchar](400) NULL,
	[ScanTime] [datetime] NULL, CONSTRAINT [PK_qua_Files] PRIMARY KEY CLUSTERED
(
	[FileId] ASC
))
CREATE NONCLUSTERED INDEX [qua_index_domain] ON [qua_Files]([DomainId] ASC, [ScanTime] ASC)
GO
