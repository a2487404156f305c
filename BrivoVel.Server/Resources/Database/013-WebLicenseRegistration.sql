IF OBJECT_ID(N'dbo.WebLicenseRegistrationDraft',N'U') IS NULL
CREATE TABLE dbo.WebLicenseRegistrationDraft(ServerIdentity nvarchar(200) NOT NULL PRIMARY KEY,RegistrationNumber nvarchar(50) NOT NULL UNIQUE,CreatedAtUtc datetime2 NOT NULL,Source nvarchar(20) NOT NULL);
IF OBJECT_ID(N'dbo.WebLicenseRegistrationCustomer',N'U') IS NULL
CREATE TABLE dbo.WebLicenseRegistrationCustomer(RegistrationNumber nvarchar(50) NOT NULL PRIMARY KEY,CenterCustomerId int NOT NULL,CenterCustomerName nvarchar(250) NOT NULL,TaxNumberHash nvarchar(128) NOT NULL,Source nvarchar(20) NOT NULL);
IF OBJECT_ID(N'dbo.WebLicenseServerAgreementAcceptance',N'U') IS NULL
CREATE TABLE dbo.WebLicenseServerAgreementAcceptance(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,RegistrationNumber nvarchar(50) NOT NULL,CenterUser nvarchar(100) NOT NULL,AgreementType nvarchar(20) NOT NULL,AgreementVersion nvarchar(50) NOT NULL,AgreementSha256 nvarchar(64) NOT NULL,AgreementText nvarchar(max) NOT NULL,AcceptedAtUtc datetime2 NOT NULL,ClientIp nvarchar(64) NULL,Source nvarchar(20) NOT NULL);
