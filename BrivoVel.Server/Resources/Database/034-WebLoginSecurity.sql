IF OBJECT_ID(N'dbo.WebLoginChallenge',N'U') IS NULL
CREATE TABLE dbo.WebLoginChallenge(Id uniqueidentifier NOT NULL PRIMARY KEY,UserId int NOT NULL,CompanyId int NOT NULL,BindingHash varbinary(64) NOT NULL,CodeHash varbinary(64) NOT NULL,ProtectedState nvarchar(max) NOT NULL,CreatedAt datetime2 NOT NULL,ExpiresAt datetime2 NOT NULL,Attempts int NOT NULL,Consumed bit NOT NULL,Ready bit NOT NULL);
IF OBJECT_ID(N'dbo.WebLoginNetworkAudit',N'U') IS NULL
CREATE TABLE dbo.WebLoginNetworkAudit(Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,CreatedAt datetime2 NOT NULL,UserId int NULL,CompanyId int NULL,ClientIp nvarchar(64) NULL,ClientPublicIp nvarchar(64) NULL,ServerPublicIp nvarchar(64) NULL,Inside bit NULL,Outcome nvarchar(50) NOT NULL,SessionId uniqueidentifier NULL,Source nvarchar(20) NOT NULL,TargetIp nvarchar(64) NULL);
IF OBJECT_ID(N'dbo.WebTrustedLoginIp',N'U') IS NULL
CREATE TABLE dbo.WebTrustedLoginIp(Ip nvarchar(64) NOT NULL PRIMARY KEY,Description nvarchar(200) NOT NULL,CreatedBy int NOT NULL,CreatedAt datetime2 NOT NULL,Revision rowversion NOT NULL);
IF OBJECT_ID(N'dbo.WebTrustedLoginProxy',N'U') IS NULL
CREATE TABLE dbo.WebTrustedLoginProxy(Ip nvarchar(64) NOT NULL PRIMARY KEY,Description nvarchar(200) NOT NULL,CreatedBy int NOT NULL,CreatedAt datetime2 NOT NULL,Revision rowversion NOT NULL);
