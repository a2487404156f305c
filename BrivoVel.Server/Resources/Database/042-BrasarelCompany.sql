IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'BrasarelServiceUrl') IS NULL
ALTER TABLE dbo.Sirketler ADD BrasarelServiceUrl nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'BrasarelUserName') IS NULL
ALTER TABLE dbo.Sirketler ADD BrasarelUserName nvarchar(200) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'BrasarelPassword') IS NULL
ALTER TABLE dbo.Sirketler ADD BrasarelPassword nvarchar(1000) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'BrasarelCustomerNo') IS NULL
ALTER TABLE dbo.Sirketler ADD BrasarelCustomerNo nvarchar(50) NULL;
