IF COL_LENGTH(N'dbo.WebLicenseSession',N'LockedAt') IS NULL
ALTER TABLE dbo.WebLicenseSession ADD LockedAt datetime2 NULL;
