IF OBJECT_ID(N'dbo.WebPivotLayout',N'U') IS NULL
CREATE TABLE dbo.WebPivotLayout(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,KullaniciId int NOT NULL,SirketId int NOT NULL,ReportKey nvarchar(200) NOT NULL,Adi nvarchar(200) NOT NULL,LayoutJson nvarchar(max) NOT NULL,Revision bigint NOT NULL,KayitTarihi datetime2 NOT NULL,DuzenlemeTarihi datetime2 NOT NULL,Kaynak nvarchar(20) NOT NULL,DuzeltenKullaniciAdiSoyadi nvarchar(250) NULL);
IF OBJECT_ID(N'dbo.WebPivotLayoutAudit',N'U') IS NULL
CREATE TABLE dbo.WebPivotLayoutAudit(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,LayoutId int NOT NULL,KullaniciId int NOT NULL,SirketId int NOT NULL,Revision bigint NOT NULL,Islem nvarchar(20) NOT NULL,Kaynak nvarchar(20) NOT NULL,KullaniciAdiSoyadi nvarchar(250) NULL,TarihUtc datetime2 NOT NULL);
