IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'SmartInvoiceServiceUrl') IS NULL
ALTER TABLE dbo.Sirketler ADD SmartInvoiceServiceUrl nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'SmartQueryServiceUrl') IS NULL
ALTER TABLE dbo.Sirketler ADD SmartQueryServiceUrl nvarchar(500) NULL;
IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'SmartArchiveServiceUrl') IS NULL
ALTER TABLE dbo.Sirketler ADD SmartArchiveServiceUrl nvarchar(500) NULL;
