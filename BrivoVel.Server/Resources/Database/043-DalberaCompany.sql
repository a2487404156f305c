IF OBJECT_ID(N'dbo.DalbeRaParametre',N'U') IS NULL
CREATE TABLE dbo.DalbeRaParametre(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NULL,ServisAdresi nvarchar(500) NULL,KullaniciAdi nvarchar(200) NULL,Sifre nvarchar(500) NULL,ProjeKodu nvarchar(50) NULL,MuhasebeKoduOnEki nvarchar(50) NULL,DepoKodu nvarchar(50) NULL,BankaKodu nvarchar(50) NULL,DistKodu nvarchar(50) NULL,KategoriKodu nvarchar(50) NULL,Yil int NULL,FirmaKodu nvarchar(50) NULL,ServisVersiyonu nvarchar(50) NULL);
IF OBJECT_ID(N'dbo.DalbeRaParametre',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.DalbeRaParametre',N'SirketKodu') IS NULL
ALTER TABLE dbo.DalbeRaParametre ADD SirketKodu nvarchar(50) NULL;
