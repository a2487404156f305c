IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'MelratorServiceUrl') IS NULL
ALTER TABLE dbo.Sirketler ADD MelratorServiceUrl nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'VisionPlusAuthServiceUrl') IS NULL
ALTER TABLE dbo.Sirketler ADD VisionPlusAuthServiceUrl nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'VisionPlusCustomerServiceUrl') IS NULL
ALTER TABLE dbo.Sirketler ADD VisionPlusCustomerServiceUrl nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'VisionPlusItemServiceUrl') IS NULL
ALTER TABLE dbo.Sirketler ADD VisionPlusItemServiceUrl nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'VisionPlusSalesServiceUrl') IS NULL
ALTER TABLE dbo.Sirketler ADD VisionPlusSalesServiceUrl nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'VisionPlusUserName') IS NULL
ALTER TABLE dbo.Sirketler ADD VisionPlusUserName nvarchar(200) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'VisionPlusPassword') IS NULL
ALTER TABLE dbo.Sirketler ADD VisionPlusPassword nvarchar(2000) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'VisionPlusCompany') IS NULL
ALTER TABLE dbo.Sirketler ADD VisionPlusCompany nvarchar(50) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'VisionPlusBranch') IS NULL
ALTER TABLE dbo.Sirketler ADD VisionPlusBranch nvarchar(50) NULL;
IF OBJECT_ID(N'dbo.DigerEntegrasyonParametreleri',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.DigerEntegrasyonParametreleri',N'SirketKodu') IS NULL
ALTER TABLE dbo.DigerEntegrasyonParametreleri ADD SirketKodu nvarchar(50) NULL;
