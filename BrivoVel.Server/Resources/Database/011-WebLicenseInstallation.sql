IF OBJECT_ID(N'dbo.WebLicenseInstallation',N'U') IS NULL
CREATE TABLE dbo.WebLicenseInstallation(Id int NOT NULL PRIMARY KEY CHECK(Id=1),LicenseId nvarchar(100) NOT NULL,ActivatedByUserId int NOT NULL,ActivatedAt datetime2 NOT NULL,Source nvarchar(20) NOT NULL);
