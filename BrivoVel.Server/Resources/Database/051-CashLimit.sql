IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'NakitTahsilatLimiti') IS NULL
ALTER TABLE dbo.Sirketler ADD NakitTahsilatLimiti decimal(18,2) NULL;
