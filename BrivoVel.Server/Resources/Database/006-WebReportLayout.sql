IF OBJECT_ID(N'dbo.WebReportLayout',N'U') IS NULL
CREATE TABLE dbo.WebReportLayout(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,Modul int NOT NULL,Tur int NOT NULL,Adi nvarchar(250) NOT NULL,KopyaSayisi int NOT NULL,LayoutXml varbinary(max) NOT NULL,SourceErpId int NULL,CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NOT NULL,Actor nvarchar(250) NULL,UserId int NULL,Revision rowversion NOT NULL);
IF OBJECT_ID(N'dbo.WebReportLayoutAudit',N'U') IS NULL
CREATE TABLE dbo.WebReportLayoutAudit(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,UserId int NULL,Actor nvarchar(250) NULL,Source nvarchar(20) NOT NULL,LayoutId int NOT NULL,Operation nvarchar(50) NOT NULL,CreatedAt datetime2 NOT NULL);
IF OBJECT_ID(N'dbo.WebReportLayoutDefault',N'U') IS NULL
CREATE TABLE dbo.WebReportLayoutDefault(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,UserId int NOT NULL,Modul int NOT NULL,Tur int NOT NULL,LayoutId int NOT NULL);
IF OBJECT_ID(N'dbo.WebReportPrintPreference',N'U') IS NULL
CREATE TABLE dbo.WebReportPrintPreference(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,UserId int NOT NULL,Module int NOT NULL,ReportType int NOT NULL,LayoutId int NOT NULL,ErpSource bit NOT NULL);
