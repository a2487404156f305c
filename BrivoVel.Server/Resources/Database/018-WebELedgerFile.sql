IF OBJECT_ID(N'dbo.WebELedgerFile',N'U') IS NULL
CREATE TABLE dbo.WebELedgerFile(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,LedgerId int NOT NULL,FileName nvarchar(260) NOT NULL,Content varbinary(max) NOT NULL,CreatedAt datetime2 NULL,UserId int NULL,UserName nvarchar(250) NULL);
