IF OBJECT_ID(N'dbo.EntegrasyonMelroliaParametre',N'U') IS NULL
CREATE TABLE dbo.EntegrasyonMelroliaParametre(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NULL,ServisAdresi nvarchar(500) NULL,IwKeyCode nvarchar(500) NULL,ProjeKodu nvarchar(50) NULL,MuhasebeKoduOnEki nvarchar(50) NULL,OndegerAmbarKodu nvarchar(50) NULL,HttpKullaniciAdi nvarchar(200) NULL,HttpSifre nvarchar(500) NULL);
IF OBJECT_ID(N'dbo.EntegrasyonMelroliaParametre',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.EntegrasyonMelroliaParametre',N'SirketKodu') IS NULL
ALTER TABLE dbo.EntegrasyonMelroliaParametre ADD SirketKodu nvarchar(50) NULL;
IF OBJECT_ID(N'dbo.EntegrasyonMelroliaParametre',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.EntegrasyonMelroliaParametre',N'HttpKullaniciAdi') IS NULL
ALTER TABLE dbo.EntegrasyonMelroliaParametre ADD HttpKullaniciAdi nvarchar(200) NULL;
IF OBJECT_ID(N'dbo.EntegrasyonMelroliaParametre',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.EntegrasyonMelroliaParametre',N'HttpSifre') IS NULL
ALTER TABLE dbo.EntegrasyonMelroliaParametre ADD HttpSifre nvarchar(500) NULL;
