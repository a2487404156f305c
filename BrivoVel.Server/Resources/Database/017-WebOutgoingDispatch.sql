IF OBJECT_ID(N'dbo.WebOutgoingDispatch',N'U') IS NULL
CREATE TABLE dbo.WebOutgoingDispatch(ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,DispatchId int NOT NULL,UUID nvarchar(100) NULL,State nvarchar(20) NOT NULL,SourceVersion nvarchar(128) NULL,UserId int NULL,CreatedAt datetime2 NULL,UpdatedAt datetime2 NULL);
IF OBJECT_ID(N'dbo.WebOutgoingDispatchLayout',N'U') IS NULL
CREATE TABLE dbo.WebOutgoingDispatchLayout(SirketKodu nvarchar(50) NOT NULL PRIMARY KEY,LayoutXml varbinary(max) NOT NULL,UserId int NULL,UserName nvarchar(250) NULL,UpdatedAt datetime2 NULL);
IF OBJECT_ID(N'dbo.WebOutgoingDispatchPrint',N'U') IS NULL
CREATE TABLE dbo.WebOutgoingDispatchPrint(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,Token uniqueidentifier NOT NULL,SirketKodu nvarchar(50) NOT NULL,DispatchId int NOT NULL,UserId int NULL,CreatedAt datetime2 NULL);
