IF OBJECT_ID(N'dbo.WebSoapLicenseState',N'U') IS NULL
CREATE TABLE dbo.WebSoapLicenseState(LicenseId nvarchar(100) NOT NULL PRIMARY KEY,ProtectedState nvarchar(max) NOT NULL,UpdatedAt datetime2 NOT NULL,Source nvarchar(20) NOT NULL);
