IF COL_LENGTH(N'dbo.WebLicenseSession',N'ReplacedAt') IS NULL
ALTER TABLE dbo.WebLicenseSession ADD ReplacedAt datetime2 NULL;
