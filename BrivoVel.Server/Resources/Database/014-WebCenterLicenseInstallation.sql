IF OBJECT_ID(N'dbo.WebCenterLicenseInstallation',N'U') IS NULL
CREATE TABLE dbo.WebCenterLicenseInstallation(Id int NOT NULL PRIMARY KEY CHECK(Id=1),LicenseHandle nvarchar(100) NOT NULL,CenterUser nvarchar(100) NOT NULL,RegistrationNumber nvarchar(50) NOT NULL,ActivatedAtUtc datetime2 NOT NULL,Source nvarchar(20) NOT NULL);
