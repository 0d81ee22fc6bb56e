-- Tables that the stored procedures and the trigger read or write by a fixed name.
-- The data tables D_CfAlarm_*, D_SramAlarm_*, D_CfSamp_* and D_SramSamp_* are made by the procedures.

CREATE TABLE [dbo].[T_TagName](
	[TagName] [nvarchar](32) NOT NULL,
	[Type] [nvarchar](1) NOT NULL,
	CONSTRAINT [PK_T_TagName] PRIMARY KEY CLUSTERED ([TagName] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[T_LinearAnalog](
	[TagName] [nvarchar](32) NOT NULL,
	[SignalIO] [nvarchar](16) NOT NULL,
	[InRL] [float] NOT NULL,
	[InRH] [float] NOT NULL,
	[OutRL] [float] NOT NULL,
	[OutRH] [float] NOT NULL,
	[DecimalPoint] [int] NULL,
	[StringConvertMethod] [nvarchar](16) NULL,
	[EngineeringUnit] [nvarchar](1024) NULL,
	CONSTRAINT [PK_T_LinearAnalog] PRIMARY KEY CLUSTERED ([TagName] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[T_LineDigital](
	[TagName] [nvarchar](32) NOT NULL,
	[OnChar] [nvarchar](32) NOT NULL,
	[OffChar] [nvarchar](32) NOT NULL,
	CONSTRAINT [PK_T_LineDigital] PRIMARY KEY CLUSTERED ([TagName] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[T_PlanValueQuery](
	[TagName] [nvarchar](32) NOT NULL,
	[Method] [nvarchar](16) NOT NULL,
	[Query] [nvarchar](1024) NOT NULL,
	CONSTRAINT [PK_T_PlanValueQuery] PRIMARY KEY CLUSTERED ([TagName] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[T_LimitControl](
	[TagName] [nvarchar](32) NOT NULL,
	[LCL] [float] NOT NULL,
	[CL] [float] NOT NULL,
	[UCL] [float] NOT NULL,
	[Count] [int] NOT NULL,
	[Message] [nvarchar](160) NOT NULL,
	[EMailEnabled] [bit] NOT NULL,
	[EMailListID] [int] NULL,
	[DeviceEnabled] [bit] NOT NULL,
	[DeviceListID] [int] NULL,
	[CountNow] [int] NULL,
	CONSTRAINT [PK_T_LimitControl] PRIMARY KEY CLUSTERED ([TagName] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[T_EMailList](
	[ID] [int] NOT NULL,
	[Address] [nvarchar](256) NOT NULL,
	CONSTRAINT [PK_T_EMailList] PRIMARY KEY CLUSTERED ([ID] ASC, [Address] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[C_CommonInfo](
	[ID] [int] IDENTITY(1,1) NOT NULL,
	[SMTPServer] [nvarchar](256) NOT NULL,
	[SMTPPort] [int] NOT NULL,
	[SMTPAuth] [bit] NOT NULL,
	[SMTPUserName] [nvarchar](256) NULL,
	[InputSMTPPassWord] [nvarchar](256) NULL,
	[CodedSMTPPassWord] [varbinary](8000) NULL,
	[MailFrom] [nvarchar](256) NOT NULL,
	CONSTRAINT [PK_C_CommonInfo] PRIMARY KEY CLUSTERED ([ID] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[A_CfSamplingDataUpload](
	[ActionID] [nvarchar](32) NOT NULL,
	[StationName] [nvarchar](32) NOT NULL,
	[TableUnit] [nvarchar](1) NOT NULL,
	[TableName] [nvarchar](128) NULL,
	CONSTRAINT [PK_A_CfSamplingDataUpload] PRIMARY KEY CLUSTERED ([ActionID] ASC, [StationName] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[A_SramSamplingDataUpload](
	[ActionID] [nvarchar](32) NOT NULL,
	[StationName] [nvarchar](32) NOT NULL,
	[TableUnit] [nvarchar](1) NOT NULL,
	[TableName] [nvarchar](128) NULL,
	CONSTRAINT [PK_A_SramSamplingDataUpload] PRIMARY KEY CLUSTERED ([ActionID] ASC, [StationName] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[D_CfAlarmLastId](
	[ActionID] [nvarchar](32) NOT NULL,
	[StationName] [nvarchar](32) NOT NULL,
	[Block] [int] NOT NULL,
	[LastID] [int] NOT NULL,
	CONSTRAINT [PK_D_CfAlarmLastId] PRIMARY KEY CLUSTERED ([ActionID] ASC, [StationName] ASC, [Block] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[D_SramAlarmLastId](
	[ActionID] [nvarchar](32) NOT NULL,
	[StationName] [nvarchar](32) NOT NULL,
	[Block] [int] NOT NULL,
	[LastID] [int] NOT NULL,
	CONSTRAINT [PK_D_SramAlarmLastId] PRIMARY KEY CLUSTERED ([ActionID] ASC, [StationName] ASC, [Block] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[D_CfSampLastDatetime](
	[ActionID] [nvarchar](32) NOT NULL,
	[StationName] [nvarchar](32) NOT NULL,
	[Group] [int] NOT NULL,
	[LastDatetime] [datetime] NOT NULL,
	CONSTRAINT [PK_D_CfSampLastDatetime] PRIMARY KEY CLUSTERED ([ActionID] ASC, [StationName] ASC, [Group] ASC)
) ON [PRIMARY];

CREATE TABLE [dbo].[D_SramSampLastDatetime](
	[ActionID] [nvarchar](32) NOT NULL,
	[StationName] [nvarchar](32) NOT NULL,
	[Group] [int] NOT NULL,
	[LastDatetime] [datetime] NOT NULL,
	CONSTRAINT [PK_D_SramSampLastDatetime] PRIMARY KEY CLUSTERED ([ActionID] ASC, [StationName] ASC, [Group] ASC)
) ON [PRIMARY];
