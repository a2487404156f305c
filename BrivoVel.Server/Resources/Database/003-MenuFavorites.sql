IF OBJECT_ID(N'dbo.SikKullanilanlar',N'U') IS NULL
CREATE TABLE dbo.SikKullanilanlar(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,KullaniciId int NOT NULL,Dasboard bit NULL,Excel bit NULL,GrupAdi nvarchar(100) NULL,ArkaplanRengi int NULL,YaziRengi int NULL,ModuleNo nvarchar(100) NULL,Name nvarchar(250) NULL,NameProgram nvarchar(250) NULL,SiraNo int NULL);
IF COL_LENGTH(N'dbo.SikKullanilanlar',N'SiraNo') IS NULL
ALTER TABLE dbo.SikKullanilanlar ADD SiraNo int NULL;
IF OBJECT_ID(N'dbo.Kullanicilar',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Kullanicilar',N'Yeni2025FavorilerimAktif') IS NULL
ALTER TABLE dbo.Kullanicilar ADD Yeni2025FavorilerimAktif bit NULL;
