IF OBJECT_ID(N'dbo.WebReportOutputAudit',N'U') IS NULL
CREATE TABLE dbo.WebReportOutputAudit(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,RequestId uniqueidentifier NOT NULL,SirketKodu nvarchar(50) NOT NULL,UserId int NULL,Actor nvarchar(250) NULL,Source nvarchar(20) NOT NULL,Module int NOT NULL,ReportType int NOT NULL,LayoutId int NULL,Operation nvarchar(50) NOT NULL,CreatedAt datetime2 NOT NULL);
IF OBJECT_ID(N'dbo.WebReportMailRequest',N'U') IS NULL
CREATE TABLE dbo.WebReportMailRequest(RequestId uniqueidentifier NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,UserId int NULL,Module int NOT NULL,ReportType int NOT NULL,LayoutId int NULL,RecipientHash nvarchar(128) NOT NULL,State nvarchar(20) NOT NULL,CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NOT NULL);
