IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'HksBildirimServisAdresi') IS NULL
ALTER TABLE dbo.Sirketler ADD HksBildirimServisAdresi nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'HksGenelServisAdresi') IS NULL
ALTER TABLE dbo.Sirketler ADD HksGenelServisAdresi nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'HksUrunServisAdresi') IS NULL
ALTER TABLE dbo.Sirketler ADD HksUrunServisAdresi nvarchar(500) NULL;
