IF OBJECT_ID(N'dbo.WebLicenseSession',N'U') IS NULL
CREATE TABLE dbo.WebLicenseSession(LicenseId nvarchar(100) NOT NULL,SessionId uniqueidentifier NOT NULL,UserId int NOT NULL,CompanyId int NULL,CreatedAt datetime2 NOT NULL,LastSeenAt datetime2 NOT NULL,ExpiresAt datetime2 NOT NULL,Source nvarchar(20) NOT NULL,CONSTRAINT PK_WebLicenseSession PRIMARY KEY(LicenseId,SessionId));
