IF OBJECT_ID(N'dbo.WebDocumentPrintLayout',N'U') IS NULL
CREATE TABLE dbo.WebDocumentPrintLayout(SirketKodu nvarchar(50) NOT NULL,FormKey nvarchar(100) NOT NULL,LayoutXml varbinary(max) NOT NULL,UserId int NULL,UserName nvarchar(250) NULL,UpdatedAt datetime2 NULL,CONSTRAINT PK_WebDocumentPrintLayout PRIMARY KEY(SirketKodu,FormKey));
