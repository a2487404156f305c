IF OBJECT_ID(N'dbo.WebCustomerConsoleLayout',N'U') IS NULL
CREATE TABLE dbo.WebCustomerConsoleLayout(KullaniciId int NOT NULL,SirketId int NOT NULL,Mode varchar(12) NOT NULL,LayoutXml varbinary(max) NOT NULL,Revision bigint NOT NULL,Kaynak nvarchar(20) NOT NULL,DuzeltenKullaniciAdiSoyadi nvarchar(250) NULL,DuzenlemeTarihiUtc datetime2 NOT NULL,CONSTRAINT PK_WebCustomerConsoleLayout PRIMARY KEY(KullaniciId,SirketId,Mode));
IF OBJECT_ID(N'dbo.WebCustomerConsoleLayoutAudit',N'U') IS NULL
CREATE TABLE dbo.WebCustomerConsoleLayoutAudit(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,KullaniciId int NOT NULL,SirketId int NOT NULL,Mode varchar(12) NOT NULL,Revision bigint NOT NULL,Kaynak nvarchar(20) NOT NULL,KullaniciAdiSoyadi nvarchar(250) NULL,TarihUtc datetime2 NOT NULL);
