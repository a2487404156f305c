IF OBJECT_ID(N'dbo.WebSentArchiveCancellation',N'U') IS NULL
CREATE TABLE dbo.WebSentArchiveCancellation(SirketKodu nvarchar(50) NOT NULL,InvoiceId int NOT NULL,State nvarchar(20) NOT NULL,UserId int NULL,UpdatedAt datetime2 NULL,CONSTRAINT PK_WebSentArchiveCancellation PRIMARY KEY(SirketKodu,InvoiceId));
