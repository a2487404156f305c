IF OBJECT_ID(N'dbo.MalzemeResimleri',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.MalzemeResimleri',N'SirketKodu') IS NULL
ALTER TABLE dbo.MalzemeResimleri ADD SirketKodu nvarchar(50) NULL;
IF OBJECT_ID(N'dbo.MalzemeResimleriGaleri',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.MalzemeResimleriGaleri',N'SirketKodu') IS NULL
ALTER TABLE dbo.MalzemeResimleriGaleri ADD SirketKodu nvarchar(50) NULL;
