IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'PostboxSqlServer') IS NULL
ALTER TABLE dbo.Sirketler ADD PostboxSqlServer nvarchar(200) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'PostboxSqlDatabase') IS NULL
ALTER TABLE dbo.Sirketler ADD PostboxSqlDatabase nvarchar(128) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'PostboxSqlIntegratedSecurity') IS NULL
ALTER TABLE dbo.Sirketler ADD PostboxSqlIntegratedSecurity bit NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'PostboxSqlUser') IS NULL
ALTER TABLE dbo.Sirketler ADD PostboxSqlUser nvarchar(128) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'PostboxSqlPassword') IS NULL
ALTER TABLE dbo.Sirketler ADD PostboxSqlPassword nvarchar(1000) NULL;
