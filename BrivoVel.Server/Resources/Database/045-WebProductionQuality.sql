IF OBJECT_ID(N'dbo.WebProductionQuality',N'U') IS NULL
CREATE TABLE dbo.WebProductionQuality(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,UretimId int NOT NULL,Sira int NOT NULL,Kriter nvarchar(250) NULL,OlmasiGerekenDeger nvarchar(250) NULL,GozlemlenenDeger nvarchar(250) NULL,KullaniciId int NULL,Kaynak nvarchar(20) NULL);
